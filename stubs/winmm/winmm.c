/* Stand-in for the Windows sound device behind winmm.dll, which doesn't exist here. It is not WinMM:
 * it takes the MCI command strings that the mod sends through mciSendStringA, checks that an opened
 * file is a RIFF WAVE file, and prints one line for each play, with the volume, instead of sounding it. */
#include <stdio.h>
#include <string.h>

#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_FILE_NOT_FOUND 275
#define DEVICES 8

static struct { char alias[128]; char path[1024]; char type[32]; int volume; } devices[DEVICES];

static int find_device(const char *alias)
{
    for (int i = 0; i < DEVICES; i++)
        if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return i;
    return -1;
}

static int is_wave(const char *path)
{
    char header[12];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    size_t n = fread(header, 1, sizeof header, f);
    fclose(f);
    return n == sizeof header && memcmp(header, "RIFF", 4) == 0 && memcmp(header + 8, "WAVE", 4) == 0;
}

/* open "PATH" type waveaudio|mpegvideo alias ALIAS */
static int open_device(const char *args)
{
    char path[1024], type[32], alias[128];
    if (sscanf(args, " \"%1023[^\"]\" type %31s alias %127s", path, type, alias) != 3
        || (strcmp(type, "waveaudio") != 0 && strcmp(type, "mpegvideo") != 0))
        return MCIERR_UNRECOGNIZED_COMMAND;
    if (!is_wave(path)) return MCIERR_FILE_NOT_FOUND;
    int slot = find_device(alias);
    for (int i = 0; slot < 0 && i < DEVICES; i++)
        if (!devices[i].alias[0]) slot = i;
    if (slot < 0) return MCIERR_INVALID_DEVICE_NAME;
    strcpy(devices[slot].alias, alias);
    strcpy(devices[slot].path, path);
    strcpy(devices[slot].type, type);
    devices[slot].volume = 1000;
    return 0;
}

unsigned int mciSendStringA(const char *command, char *returnString, unsigned int returnLength, void *callback)
{
    char verb[32], alias[128];
    if (returnString && returnLength > 0) returnString[0] = '\0';
    if (sscanf(command, "%31s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    const char *args = strstr(command, verb) + strlen(verb);
    if (strcmp(verb, "open") == 0) return open_device(args);

    if (sscanf(args, "%127s", alias) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    int slot = find_device(alias);
    if (slot < 0) return MCIERR_INVALID_DEVICE_NAME;
    if (strcmp(verb, "close") == 0)
        devices[slot].alias[0] = '\0';
    else if (strcmp(verb, "play") == 0)
    {
        printf("[winmm] play %s at volume %d\n", devices[slot].path, devices[slot].volume);
        fflush(stdout);
    }
    /* setaudio ALIAS volume to N: only the mpegvideo device has it, and its volume runs from 0 to 1000 */
    else if (strcmp(verb, "setaudio") == 0)
    {
        if (strcmp(devices[slot].type, "mpegvideo") != 0
            || sscanf(args, " %*s volume to %d", &devices[slot].volume) != 1)
            return MCIERR_UNRECOGNIZED_COMMAND;
    }
    else if (strcmp(verb, "set") != 0 && strcmp(verb, "seek") != 0)
        return MCIERR_UNRECOGNIZED_COMMAND;
    return 0;
}
