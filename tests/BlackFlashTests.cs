/*
 * Plays short scripts through the example's ScriptHost, which loads and drives the mod, then
 * checks the printed log and the scene the script leaves behind. Each test builds a script, Play
 * runs it with the console captured, and Numbers and Count pull values and counts out of the log.
 * Positions in the scripts are placed against the fixed rig that ScriptHost builds, whose right
 * hand starts at (0.3, 1.2, 0.3) and whose head is at (0, 1.7, 0).
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BlackFlashMod;
using Xunit;

// The stand-ins hold static state (the scene, the coroutines, the sound device).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class BlackFlashTests
{
    /// <summary>
    /// Uses the default rig; the newline lets a test append more lines.
    /// </summary>
    private const string Scene = "scene Arena\n";

    // Plays a script through the example's host, which loads the mod as the example does, and
    // returns the host and what was printed.
    private static (ScriptHost host, string log) Play(string script)
    {
        // The previous writer is put back in finally, so a script that throws doesn't leave later
        // output going to this test's log.
        var console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            var host = new ScriptHost();
            // Lines are split on \n; an empty line, such as the one after a trailing newline, does
            // nothing in Run.
            foreach (string line in script.Split('\n')) host.Run(line);
            host.Report();
            return (host, log.ToString());
        }
        finally { Console.SetOut(console); }
    }

    /// <summary>
    /// Returns group 1 of each match, parsed with the invariant culture; e.g. the pattern 'ARMED
    /// charge=([\d.]+)' on 'ARMED charge=0.33' gives [0.33].
    /// </summary>
    private static float[] Numbers(string log, string pattern) =>
        Regex.Matches(log, pattern).Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();

    /// <summary>
    /// Counts literal occurrences, since the text is escaped before it is matched.
    /// </summary>
    private static int Count(string log, string text) => Regex.Matches(log, Regex.Escape(text)).Count;

    // Damage through HitByBullet plus half of it through ReceivedGeneralDamage.
    private static float FullDamage(float charge) => 150f * (0.35f + 0.65f * charge) * 1.5f;

    [Fact]
    public void Load_and_scene_load_log_the_banner_find_the_rig_and_open_the_sound()
    {
        var (_, log) = Play(Scene);
        Assert.Contains("[Black Flash] BLACK FLASH v2.0.0", log);
        Assert.Contains("MCI sound ready: ", log);
        Assert.Contains("Scene Arena L=True R=True inputs=True", log);
    }

    [Theory]
    [InlineData("Hexa4Rig_Custom", "L=True R=True inputs=True")]
    [InlineData("OtherRig", "L=False R=False inputs=False")]
    public void The_rig_is_found_by_its_name_prefix(string rigName, string found)
    {
        // The press starts a charge only when the rig is found, so 'Charge started' appears once
        // or not at all.
        var (_, log) = Play("scene Arena " + rigName + "\npress R\nwait 0.2");
        Assert.Contains("Scene Arena " + found, log);
        Assert.Equal(found.StartsWith("L=True") ? 1 : 0, Count(log, "Charge started"));
    }

    [Theory]
    [InlineData("MainMenuScene")]
    [InlineData("IntroScene")]
    public void Menu_scenes_are_skipped(string sceneName)
    {
        var (_, log) = Play("scene " + sceneName + "\npress R\nwait 0.5");
        Assert.DoesNotContain("Scene " + sceneName, log);
        Assert.DoesNotContain("Charge started", log);
    }

    [Fact]
    public void Charge_grows_under_a_blue_aura_light_that_widens_with_it_up_to_full()
    {
        // The three show lines give one aura light each, at the right hand's (0.30, 1.20, 0.30);
        // the last one shows the light is still there 0.1 s after the release.
        var (_, log) = Play(Scene + "press R\nwait 0.5\nshow\nwait 0.5\nshow\nwait 1\nrelease R\nwait 0.1\nshow");
        Assert.Contains("Charge started", log);
        Assert.Contains("BfFlame x", log);
        Assert.Contains("BfEmber x", log);
        float[] ranges = Numbers(log, @"light BfAuraLight intensity=[\d.]+ range=([\d.]+) at \(0\.30, 1\.20, 0\.30\)");
        float[] intensities = Numbers(log, @"light BfAuraLight intensity=([\d.]+)");
        Assert.Equal(3, ranges.Length);
        Assert.True(ranges[0] > 1f && ranges[1] > ranges[0], "the light widens with the charge");
        // The intensity is the one for the light's charge plus up to 0.8 of flicker.
        Assert.InRange(intensities[1] - (1f + 2.5f * (ranges[1] - 1f) / 1.5f), -0.01f, 0.81f);
        Assert.Contains("ARMED charge=1.00", log);
    }

    [Fact]
    public void A_press_without_all_three_buttons_charges_nothing()
    {
        // Hold lets go of the secondary button here, so only the trigger and grip are held.
        var (_, log) = Play(Scene + "press R trigger grip\nwait 0.5\nshow");
        Assert.DoesNotContain("Charge started", log);
        Assert.DoesNotContain("BfAuraLight", log);
    }

    [Fact]
    public void An_armed_fist_expires_and_charges_again_only_after_the_cooldown()
    {
        // A count of two starts means that, of the two presses after the expiry, just one prints
        // 'Charge started'.
        var (_, log) = Play(Scene + "press L\nwait 0.5\nrelease L\nwait 2.6\nshow\npress L\nwait 0.2\nrelease L\nwait 0.5\npress L\nwait 0.1");
        Assert.Matches(@"ARMED charge=0\.3\d", log);
        Assert.Contains("ARMED... parts near fist=0", log);
        Assert.Contains("EXPIRED charge=", log);
        // Searches for the aura light only in the log after the expiry.
        Assert.DoesNotContain("BfAuraLight", log.Substring(log.IndexOf("EXPIRED")));
        Assert.Equal(2, Count(log, "Charge started"));
    }

    [Fact]
    public void A_press_while_armed_resumes_the_charge_it_had()
    {
        // The second press prints no new start, and its 0.5 s (30 frames) raises the armed charge
        // by 0.35 to 0.45.
        var (_, log) = Play(Scene + "press R\nwait 0.5\nrelease R\nwait 0.2\npress R\nwait 0.5\nrelease R\nwait 0.1");
        float[] armed = Numbers(log, @"ARMED charge=([\d.]+)");
        Assert.Equal(1, Count(log, "Charge started"));
        Assert.Equal(2, armed.Length);
        Assert.InRange(armed[1], armed[0] + 0.35f, armed[0] + 0.45f);
    }

    [Fact]
    public void An_armed_fist_on_a_head_sets_off_the_black_flash()
    {
        // The enemy's head is at (0, 1.6, 1.5), 0.05 from where the right hand is put; the charge
        // runs for 1 s (60 frames) before the release.
        var (host, log) = Play(Scene + "enemy 0 0 1.5\npress R\nwait 1\nrelease R\nwait 0.2\nhand R 0 1.6 1.45\nwait 0.1\nshow\nwait 1\nshow");
        float charge = Numbers(log, @"BLACK FLASH #1 charge=([\d.]+) touched=1 victims=1").Single();
        Assert.InRange(charge, 0.78f, 0.8f);
        // Three of its parts are in range, and it is hit once, at full strength.
        Assert.InRange(host.Enemies[0].health, 100f - FullDamage(charge) - 0.5f, 100f - FullDamage(charge) + 0.5f);
        var headVelocity = host.Enemies[0].transform.Find("Head").GetComponent<UnityEngine.Rigidbody>().velocity;
        Assert.InRange(UnityEngine.Vector3.Distance(headVelocity, UnityEngine.Vector3.zero), 140f * (0.35f + 0.65f * charge) - 0.5f, 140f * (0.35f + 0.65f * charge) + 0.5f);
        // Each show line begins with the rig's name, the first live object after the scene line,
        // so splitting on 'show: H' gives one piece per show, and Skip(1) drops the text before
        // the first piece.
        string[] shows = log.Split("show: H").Skip(1).ToArray();
        Assert.Contains("light BfFlashCore", shows[0]);
        Assert.Contains("light BfFlashEdge", shows[0]);
        Assert.Contains("BfRed x28", shows[0]);
        Assert.DoesNotContain("BfAura", shows[0]);
        Assert.DoesNotContain("BfFlash", shows[1]);
    }

    [Fact]
    public void Flames_embers_and_flash_shards_destroy_their_materials_when_they_end()
    {
        // There is no release here: the fist is moved onto the head after 0.3 s of charge.
        var (host, _) = Play(Scene + "enemy 0 0 1.5\npress R\nwait 0.3\nhand R 0 1.6 1.45\nwait 0.1");
        var renderers = UnityEngine.Object.FindObjectsOfType<UnityEngine.Renderer>();
        Assert.Equal(new[] { "BfBlack", "BfEmber", "BfFlame", "BfRed", "BfSphere", "BfSphereGlow" },
            renderers.Select(r => r.gameObject.name).Distinct().OrderBy(n => n));
        var materials = renderers.Select(r => r.material).ToArray();
        host.Run("wait 1");
        // m == null uses UnityEngine.Object's operator, which is true once the material has been
        // destroyed.
        Assert.All(materials, m => Assert.True(m == null));
    }

    [Fact]
    public void A_flash_hurts_every_enemy_in_range_once_with_falloff_by_distance()
    {
        // The hand sits on the first enemy's head before the press, so the flash comes within the
        // first 0.1 s (6 frames).
        var (host, log) = Play(Scene + "enemy 0 0 1.5\nenemy 0 0 2.5\nhand R 0 1.6 1.45\npress R\nwait 0.1");
        float charge = Numbers(log, @"BLACK FLASH #1 charge=([\d.]+) touched=1 victims=2").Single();
        float touched = 100f - host.Enemies[0].health, near = 100f - host.Enemies[1].health;
        Assert.InRange(touched, FullDamage(charge) - 1f, FullDamage(charge) + 1f);
        var fist = new UnityEngine.Vector3(0f, 1.6f, 1.45f);
        // Gives one falloff per part of the second enemy; e.g. its head at (0, 1.6, 2.5) is 1.05
        // from the fist, which gives 1 - 1.05 / 3.5 = 0.70.
        var falloffs = host.Enemies[1].GetComponentsInChildren<UnityEngine.Collider>()
            .Select(c => 1f - UnityEngine.Vector3.Distance(fist, c.transform.position) / 3.5f);
        // The second enemy's loss divided by the first enemy's loss must match one of these
        // falloffs.
        Assert.Contains(falloffs, k => Math.Abs(near / touched - k) < 0.001f);
    }

    [Fact]
    public void The_players_own_parts_are_never_struck()
    {
        // The right hand sits 0.05 from the rig's own head at (0, 1.7, 0), which has a grabbable
        // and a collider.
        var (_, log) = Play(Scene + "hand R 0 1.7 0.05\npress R\nwait 0.5\nrelease R\nwait 0.5");
        Assert.Contains("ARMED charge=", log);
        Assert.DoesNotContain("BLACK FLASH #", log);
    }

    [Fact]
    public void The_sound_opens_a_wave_file_with_its_volume_and_refuses_any_other()
    {
        string notWave = Path.GetTempFileName();
        File.WriteAllText(notWave, "not a wave");
        // Closes the sound first, since its state is static and carries over from earlier tests.
        Mci.Close();
        // A file that is not a wave leaves the sound unopened and records the error for its alias.
        Mci.Open(notWave, 100);
        Assert.False(Mci.Opened);
        Assert.EndsWith("alias blackflash_snd -> 275", Mci.LastError);
        Mci.Open(Path.Combine(AppContext.BaseDirectory, "BlackFlashSounds", "Blach_Flash.wav"), 100);
        Assert.True(Mci.Opened);
        // Only the close of an alias not yet open fails; the device takes the volume.
        Assert.Equal("close blackflash_snd -> 263", Mci.LastError);
        Mci.Close();
        Assert.False(Mci.Opened);
        File.Delete(notWave);
    }
}
