/* Stand-in for the microphone behind Windows' winmm.dll, through which NAudio's WaveIn records.
 * It is no device: it hears the file that the environment variable WAVEIN_FILE names when the
 * device opens (a WAV, its 44-byte header skipped, or raw PCM), then silence, or silence alone
 * when none is named, at the pace of real time. Only the calls that WaveIn makes to record with
 * a function callback are here. Built by src/iFlyDotNet.csproj into libwinmm.so. */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

enum { MMSYSERR_NOERROR = 0, MMSYSERR_ERROR = 1 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };
enum { WIM_DATA = 0x3C0 };

typedef struct wavehdr {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    struct wavehdr *lpNext;
    uintptr_t reserved;
} WAVEHDR;

typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef void (*wave_callback)(void *hwi, uint32_t msg, uintptr_t instance, WAVEHDR *hdr, uintptr_t reserved);

typedef struct {
    wave_callback callback;
    uintptr_t instance;
    uint32_t bytes_per_second;
    FILE *file;
    WAVEHDR *head, *tail;  /* the buffers queued to be filled, in order */
    int running;
    pthread_mutex_t lock;
    pthread_cond_t queued;
    pthread_t thread;
} device;

int waveInOpen(device **phwi, uintptr_t deviceID, const WAVEFORMATEX *format,
               wave_callback callback, uintptr_t instance, uint32_t flags)
{
    const char *name = getenv("WAVEIN_FILE");
    device *d = calloc(1, sizeof *d);
    if (name && *name) {
        size_t n = strlen(name);
        if (!(d->file = fopen(name, "rb"))) { free(d); return MMSYSERR_ERROR; }
        if (n >= 3 && !strcasecmp(name + n - 3, "wav")) fseek(d->file, 44, SEEK_SET);
    }
    d->callback = callback;
    d->instance = instance;
    d->bytes_per_second = format->nAvgBytesPerSec;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->queued, NULL);
    *phwi = d;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    h->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(device *d, WAVEHDR *h, uint32_t size)
{
    h->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(device *d, WAVEHDR *h, uint32_t size)
{
    pthread_mutex_lock(&d->lock);
    h->dwFlags = (h->dwFlags & ~WHDR_DONE) | WHDR_INQUEUE;
    h->lpNext = NULL;
    if (d->tail) d->tail->lpNext = h; else d->head = h;
    d->tail = h;
    pthread_cond_signal(&d->queued);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

/* fills each queued buffer once its length of sound has passed, and hands it back */
static void *record(void *arg)
{
    device *d = arg;
    struct timespec due;
    clock_gettime(CLOCK_MONOTONIC, &due);
    for (;;) {
        WAVEHDR *h;
        size_t n = 0;
        long long ns;
        pthread_mutex_lock(&d->lock);
        while (d->running && !d->head) pthread_cond_wait(&d->queued, &d->lock);
        if (!d->running) { pthread_mutex_unlock(&d->lock); return NULL; }
        h = d->head;
        d->head = h->lpNext;
        if (!d->head) d->tail = NULL;
        pthread_mutex_unlock(&d->lock);

        ns = due.tv_nsec + h->dwBufferLength * 1000000000LL / d->bytes_per_second;
        due.tv_sec += ns / 1000000000;
        due.tv_nsec = ns % 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &due, NULL);
        if (d->file) n = fread(h->lpData, 1, h->dwBufferLength, d->file);
        memset(h->lpData + n, 0, h->dwBufferLength - n);
        h->dwBytesRecorded = h->dwBufferLength;
        h->dwFlags = (h->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        d->callback(d, WIM_DATA, d->instance, h, 0);  /* it may call waveInAddBuffer */
    }
}

int waveInStart(device *d)
{
    d->running = 1;
    return pthread_create(&d->thread, NULL, record, d) ? MMSYSERR_ERROR : MMSYSERR_NOERROR;
}

/* no callback runs once this has returned */
int waveInStop(device *d)
{
    pthread_mutex_lock(&d->lock);
    d->running = 0;
    pthread_cond_signal(&d->queued);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    return MMSYSERR_NOERROR;
}
