/*
 * Plays one sound file through winmm MCI command strings under a single fixed alias. Open must
 * succeed and set the shared Opened flag before Play or Close do anything, and a failed command
 * records its text and error code in LastError.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BlackFlashMod;

// Media Control Interface wrapper that plays WAV audio through WinMM.
public static class Mci
{
    [DllImport("winmm.dll", EntryPoint = "mciSendStringA", CharSet = CharSet.Ansi)]
    private static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr callback);

    public const string Alias = "blackflash_snd";
    public static bool Opened;
    public static string LastError;

    private static int Send(string cmd)
    {
        var sb = new StringBuilder(256);
        int err = mciSendString(cmd, sb, sb.Capacity, IntPtr.Zero);
        // Only the latest failure is kept, and a later success does not clear it.
        if (err != 0) LastError = cmd.Trim() + " -> " + err;
        return err;
    }

    public static void Open(string path, int volumePercent)
    {
        // Once opened, a new path or volume is ignored until Close runs.
        if (Opened) return;
        // Clears anything still bound to the alias; with nothing open this fails and sets
        // LastError.
        Send("close " + Alias);
        int err = Send("open \"" + path + "\" type mpegvideo alias " + Alias);
        if (err != 0) { Opened = false; return; }
        Send("set " + Alias + " time format milliseconds");
        // The mpegvideo device, unlike waveaudio, takes setaudio, with a volume from 0 to 1000.
        Send("setaudio " + Alias + " volume to " + volumePercent * 10);
        Send("set " + Alias + " repeat off");
        Send("seek " + Alias + " to start");
        Opened = true;
    }

    public static void Play()
    {
        if (!Opened) return;
        // Rewinding first makes each call restart the sound from the beginning.
        Send("seek " + Alias + " to start");
        Send("play " + Alias);
    }

    public static void Close()
    {
        if (!Opened) return;
        Send("close " + Alias);
        Opened = false;
    }
}
