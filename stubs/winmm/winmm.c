/*
 * Stand-in for winmm.dll, the Windows audio device API, so that NAudio's WaveOut runs on Linux in
 * the tests. It is no audio device: it holds only the waveOut calls that WaveOut makes for Init,
 * Play and Stop, and each of them succeeds. Every waveOutOpen starts a new file, <n>.raw in the
 * folder named by WINMM_STUB_OUT, with the first 16 bytes of the wave format; waveOutWrite appends
 * the buffer's bytes to it and marks the buffer done.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    char *data;
    uint32_t length;
    uint32_t recorded;
    uintptr_t user;
    uint32_t flags;
    uint32_t loops;
    void *next;
    uintptr_t reserved;
} wave_header;

enum { WHDR_DONE = 0x1, WHDR_PREPARED = 0x2, WHDR_INQUEUE = 0x10 };

static int device;
static int opened;
static char path[4096];

static void append(const void *bytes, size_t count)
{
    FILE *file = path[0] ? fopen(path, "ab") : NULL;
    if (file)
    {
        fwrite(bytes, 1, count, file);
        fclose(file);
    }
}

uint32_t waveOutOpen(void **handle, uintptr_t device_id, const void *format, uintptr_t callback,
                     uintptr_t instance, uint32_t flags)
{
    const char *folder = getenv("WINMM_STUB_OUT");
    path[0] = 0;
    if (folder)
        snprintf(path, sizeof path, "%s/%d.raw", folder, ++opened);
    append(format, 16);
    *handle = &device;
    return 0;
}

uint32_t waveOutPrepareHeader(void *handle, wave_header *header, uint32_t size)
{
    header->flags |= WHDR_PREPARED;
    return 0;
}

uint32_t waveOutUnprepareHeader(void *handle, wave_header *header, uint32_t size)
{
    header->flags &= ~WHDR_PREPARED;
    return 0;
}

uint32_t waveOutWrite(void *handle, wave_header *header, uint32_t size)
{
    append(header->data, header->length);
    header->flags = (header->flags & ~WHDR_INQUEUE) | WHDR_DONE;
    return 0;
}

uint32_t waveOutReset(void *handle)
{
    return 0;
}

uint32_t waveOutClose(void *handle)
{
    return 0;
}
