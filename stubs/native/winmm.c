/* Stand-in for Windows winmm.dll waveOut output: no sound card; a device plays its queued buffers against a
   monotonic clock (paused time excluded), reports the position, sets WHDR_DONE once a buffer's time has passed,
   and, when DIO_WAVEOUT_DIR names a folder, writes every buffer written as a .wav file there.
   Structures as DioAudioPlayback passes them (64-bit WAVEHDR, 18-byte WAVEFORMATEX, MMTIME). */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#pragma pack(push, 2)
typedef struct { uint16_t tag, channels; uint32_t rate, bytesPerSecond; uint16_t alignment, bits, extra; } WaveFormat;
#pragma pack(pop)
typedef struct WaveHeader {
    char *data;
    uint32_t length, recorded;
    uintptr_t user;
    uint32_t flags, loops;
    struct WaveHeader *next;
    uintptr_t reserved;
} WaveHeader;
typedef struct { uint32_t type; union { uint32_t ms, sample, cb; uint8_t smpte[8]; } u; } MmTime;

enum { DONE = 1, PREPARED = 2, INQUEUE = 0x10 };
enum { TIME_MS = 1, TIME_SAMPLES = 2, TIME_BYTES = 4 };
enum { NOERROR = 0, BADFORMAT = 32, STILLPLAYING = 33, UNPREPARED = 34 };

typedef struct {
    WaveFormat format;
    pthread_mutex_t lock;
    pthread_t ticker;
    WaveHeader *first, *last;  /* queue, linked through each header's next */
    double played, queuedEnd;  /* bytes played and end of the last queued buffer, counted since open/reset */
    double firstStart;         /* byte offset where the first queued buffer starts */
    double clock;              /* monotonic seconds at the last advance */
    int paused, closing;
} Device;

static unsigned fileNumber;

static double Now(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

/* Moves the play position on by the running time since the last call and retires the buffers it passed. */
static void Advance(Device *device) {
    double now = Now();
    if (!device->paused && device->first) {
        device->played += (now - device->clock) * device->format.bytesPerSecond;
        if (device->played > device->queuedEnd) device->played = device->queuedEnd;
    }
    device->clock = now;
    while (device->first && device->firstStart + device->first->length <= device->played) {
        WaveHeader *done = device->first;
        device->firstStart += done->length;
        device->first = done->next;
        if (!device->first) device->last = NULL;
        done->next = NULL;
        done->flags = (done->flags & ~INQUEUE) | DONE;
    }
}

static void *Tick(void *argument) {
    Device *device = argument;
    for (;;) {
        pthread_mutex_lock(&device->lock);
        int closing = device->closing;
        if (!closing) Advance(device);
        pthread_mutex_unlock(&device->lock);
        if (closing) return NULL;
        usleep(2000);
    }
}

static void SaveWave(const WaveFormat *format, const WaveHeader *header) {
    const char *folder = getenv("DIO_WAVEOUT_DIR");
    if (!folder || !*folder) return;
    mkdir(folder, 0777);
    struct timespec wall;
    clock_gettime(CLOCK_REALTIME, &wall);
    struct tm local;
    localtime_r(&wall.tv_sec, &local);
    char path[4096], stamp[32];
    strftime(stamp, sizeof stamp, "%Y%m%d-%H%M%S", &local);
    snprintf(path, sizeof path, "%s/%04u-%s.%03ld.wav", folder, __atomic_add_fetch(&fileNumber, 1, __ATOMIC_RELAXED),
             stamp, wall.tv_nsec / 1000000);
    FILE *file = fopen(path, "wb");
    if (!file) return;
    uint32_t riffSize = 36 + header->length, fmtSize = 16;
    fwrite("RIFF", 1, 4, file); fwrite(&riffSize, 4, 1, file); fwrite("WAVEfmt ", 1, 8, file);
    fwrite(&fmtSize, 4, 1, file); fwrite(format, 1, 16, file);
    fwrite("data", 1, 4, file); fwrite(&header->length, 4, 1, file);
    fwrite(header->data, 1, header->length, file);
    fclose(file);
}

uint32_t waveOutOpen(Device **result, uint32_t id, const WaveFormat *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    if (format->tag != 1 || !format->channels || !format->rate || !format->bytesPerSecond || !format->alignment) return BADFORMAT;
    Device *device = calloc(1, sizeof *device);
    device->format = *format;
    device->clock = Now();
    pthread_mutex_init(&device->lock, NULL);
    pthread_create(&device->ticker, NULL, Tick, device);
    *result = device;
    return NOERROR;
}

uint32_t waveOutPrepareHeader(Device *device, WaveHeader *header, uint32_t size) {
    header->flags = (header->flags & ~DONE) | PREPARED;
    return NOERROR;
}

uint32_t waveOutWrite(Device *device, WaveHeader *header, uint32_t size) {
    if (!(header->flags & PREPARED)) return UNPREPARED;
    SaveWave(&device->format, header);
    pthread_mutex_lock(&device->lock);
    Advance(device);
    header->flags = (header->flags & ~DONE) | INQUEUE;
    header->next = NULL;
    if (device->last) device->last->next = header; else device->first = header;
    device->last = header;
    device->queuedEnd += header->length;
    pthread_mutex_unlock(&device->lock);
    return NOERROR;
}

uint32_t waveOutGetPosition(Device *device, MmTime *time, uint32_t size) {
    pthread_mutex_lock(&device->lock);
    Advance(device);
    uint32_t bytes = (uint32_t)device->played - (uint32_t)device->played % device->format.alignment;
    pthread_mutex_unlock(&device->lock);
    if (time->type == TIME_SAMPLES) time->u.sample = bytes / device->format.alignment;
    else if (time->type == TIME_MS) time->u.ms = (uint32_t)(bytes * 1000.0 / device->format.bytesPerSecond);
    else { time->type = TIME_BYTES; time->u.cb = bytes; }
    return NOERROR;
}

static uint32_t SetPaused(Device *device, int paused) {
    pthread_mutex_lock(&device->lock);
    Advance(device);
    device->paused = paused;
    pthread_mutex_unlock(&device->lock);
    return NOERROR;
}

uint32_t waveOutPause(Device *device) { return SetPaused(device, 1); }
uint32_t waveOutRestart(Device *device) { return SetPaused(device, 0); }

uint32_t waveOutReset(Device *device) {
    pthread_mutex_lock(&device->lock);
    for (WaveHeader *header = device->first, *next; header; header = next) {
        next = header->next;
        header->next = NULL;
        header->flags = (header->flags & ~INQUEUE) | DONE;
    }
    device->first = device->last = NULL;
    device->played = device->queuedEnd = device->firstStart = 0;
    device->paused = 0;
    device->clock = Now();
    pthread_mutex_unlock(&device->lock);
    return NOERROR;
}

uint32_t waveOutUnprepareHeader(Device *device, WaveHeader *header, uint32_t size) {
    if (header->flags & INQUEUE) return STILLPLAYING;
    header->flags &= ~PREPARED;
    return NOERROR;
}

uint32_t waveOutClose(Device *device) {
    pthread_mutex_lock(&device->lock);
    int playing = device->first != NULL;
    device->closing = !playing;
    pthread_mutex_unlock(&device->lock);
    if (playing) return STILLPLAYING;
    pthread_join(device->ticker, NULL);
    pthread_mutex_destroy(&device->lock);
    free(device);
    return NOERROR;
}
