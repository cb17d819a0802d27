/* Stand-in for winmm.dll's MCI command strings (mciSendStringA), Windows' audio device interface.
 * There is no sound device here: "play" prints one line naming the file and the volume. It keeps a
 * table of open aliases and answers 0 on success, MCI's own error numbers otherwise. It handles
 * open, setaudio, seek, play and close as the mod sends them, and "status ALIAS mode", which a test
 * asks to see whether a play arrived. */
#include <stdio.h>
#include <string.h>

#define MCIERR_UNRECOGNIZED_KEYWORD 259
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_OUT_OF_MEMORY 264
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

struct device
{
    int open;
    int playing;
    int volume;
    char alias[64];
    char path[1024];
};

static struct device devices[8];

static struct device *find(const char *alias)
{
    for (int i = 0; i < 8; i++)
    {
        if (devices[i].open && strcmp(devices[i].alias, alias) == 0)
        {
            return &devices[i];
        }
    }
    return NULL;
}

/* open "PATH" type waveaudio alias ALIAS: the file must exist and be a RIFF WAVE file. */
static int open_device(const char *args)
{
    char path[1024], alias[64], head[12];
    int end = 0;
    if (sscanf(args, " \"%1023[^\"]\" type waveaudio alias %63s%n", path, alias, &end) != 2 || args[end] != '\0')
    {
        return MCIERR_UNRECOGNIZED_KEYWORD;
    }
    if (find(alias) != NULL)
    {
        return MCIERR_DUPLICATE_ALIAS;
    }
    FILE *f = fopen(path, "rb");
    if (f == NULL)
    {
        return MCIERR_FILE_NOT_FOUND;
    }
    size_t got = fread(head, 1, sizeof head, f);
    fclose(f);
    if (got != sizeof head || memcmp(head, "RIFF", 4) != 0 || memcmp(head + 8, "WAVE", 4) != 0)
    {
        return MCIERR_INVALID_FILE;
    }
    for (int i = 0; i < 8; i++)
    {
        struct device *d = &devices[i];
        if (!d->open)
        {
            d->open = 1;
            d->playing = 0;
            d->volume = 1000;
            strcpy(d->alias, alias);
            strcpy(d->path, path);
            return 0;
        }
    }
    return MCIERR_OUT_OF_MEMORY;
}

int mciSendStringA(const char *command, char *returnBuffer, int bufferSize, void *callback)
{
    char verb[16], alias[64];
    int end = 0;
    (void)callback;
    if (returnBuffer != NULL && bufferSize > 0)
    {
        returnBuffer[0] = '\0';
    }
    if (sscanf(command, "%15s%n", verb, &end) != 1)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    if (strcmp(verb, "open") == 0)
    {
        return open_device(command + end);
    }
    const char *rest = command + end;
    if (sscanf(rest, "%63s%n", alias, &end) != 1)
    {
        return MCIERR_UNRECOGNIZED_COMMAND;
    }
    struct device *d = find(alias);
    if (d == NULL)
    {
        return MCIERR_INVALID_DEVICE_NAME;
    }
    const char *args = rest + end;
    if (strcmp(verb, "close") == 0 && *args == '\0')
    {
        d->open = 0;
        return 0;
    }
    if (strcmp(verb, "setaudio") == 0 && sscanf(args, " volume to %d%n", &d->volume, &end) == 1 && args[end] == '\0')
    {
        return 0;
    }
    if (strcmp(verb, "seek") == 0 && strcmp(args, " to start") == 0)
    {
        d->playing = 0;
        return 0;
    }
    if (strcmp(verb, "play") == 0 && *args == '\0')
    {
        printf("winmm stand-in: playing %s at volume %d\n", d->path, d->volume);
        fflush(stdout);
        d->playing = 1;
        return 0;
    }
    if (strcmp(verb, "status") == 0 && strcmp(args, " mode") == 0 && returnBuffer != NULL)
    {
        snprintf(returnBuffer, (size_t)bufferSize, "%s", d->playing ? "playing" : "stopped");
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
