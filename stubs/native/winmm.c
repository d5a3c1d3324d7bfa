/* Stand-in for Windows winmm.dll waveOut output: no sound card; a device plays the one buffer DioAudioPlayback writes
   to it against a monotonic clock (paused time excluded), reports the position in samples, sets WHDR_DONE once the
   buffer's time has passed, and, when DIO_WAVEOUT_DIR names a folder, writes the buffer as a .wav file there.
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
typedef struct { uint32_t type, sample; } MmTime;  /* asked for in samples (TIME_SAMPLES) */

enum { WHDR_DONE = 1, MMSYSERR_NOERROR = 0 };

typedef struct {
    WaveFormat format;
    pthread_mutex_t lock;
    pthread_t ticker;
    WaveHeader *playing;       /* the buffer written and not yet done */
    double played;             /* bytes of it played */
    double clock;              /* monotonic seconds at the last advance */
    int paused, closing;
} Device;

static unsigned fileNumber;

static double Now(void) {
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

/* Moves the play position on by the running time since the last call and retires the buffer once it has passed. */
static void Advance(Device *device) {
    double now = Now();
    if (!device->paused && device->playing) {
        device->played += (now - device->clock) * device->format.bytesPerSecond;
        if (device->played >= device->playing->length) {
            device->played = device->playing->length;
            device->playing->flags |= WHDR_DONE;
            device->playing = NULL;
        }
    }
    device->clock = now;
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
    snprintf(path, sizeof path, "%s/%04u-%s.%03ld.wav", folder, ++fileNumber,
             stamp, wall.tv_nsec / 1000000);
    FILE *file = fopen(path, "wb");
    if (!file) return;
    uint32_t riffSize = 36 + header->length, fmtSize = 16;
    fwrite("RIFF", 1, 4, file); fwrite(&riffSize, 4, 1, file); fwrite("WAVEfmt ", 1, 8, file);
    fwrite(&fmtSize, 4, 1, file); fwrite(format, 1, fmtSize, file);
    fwrite("data", 1, 4, file); fwrite(&header->length, 4, 1, file);
    fwrite(header->data, 1, header->length, file);
    fclose(file);
}

uint32_t waveOutOpen(Device **result, uint32_t id, const WaveFormat *format, uintptr_t callback, uintptr_t instance, uint32_t flags) {
    Device *device = calloc(1, sizeof *device);
    device->format = *format;
    device->clock = Now();
    pthread_mutex_init(&device->lock, NULL);
    pthread_create(&device->ticker, NULL, Tick, device);
    *result = device;
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPrepareHeader(Device *device, WaveHeader *header, uint32_t size) { return MMSYSERR_NOERROR; }

uint32_t waveOutWrite(Device *device, WaveHeader *header, uint32_t size) {
    SaveWave(&device->format, header);
    pthread_mutex_lock(&device->lock);
    Advance(device);
    device->playing = header;
    pthread_mutex_unlock(&device->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutGetPosition(Device *device, MmTime *time, uint32_t size) {
    pthread_mutex_lock(&device->lock);
    Advance(device);
    time->sample = (uint32_t)device->played / device->format.alignment;
    pthread_mutex_unlock(&device->lock);
    return MMSYSERR_NOERROR;
}

static uint32_t SetPaused(Device *device, int paused) {
    pthread_mutex_lock(&device->lock);
    Advance(device);
    device->paused = paused;
    pthread_mutex_unlock(&device->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutPause(Device *device) { return SetPaused(device, 1); }
uint32_t waveOutRestart(Device *device) { return SetPaused(device, 0); }

uint32_t waveOutReset(Device *device) {
    pthread_mutex_lock(&device->lock);
    if (device->playing) device->playing->flags |= WHDR_DONE;
    device->playing = NULL;
    pthread_mutex_unlock(&device->lock);
    return MMSYSERR_NOERROR;
}

uint32_t waveOutUnprepareHeader(Device *device, WaveHeader *header, uint32_t size) { return MMSYSERR_NOERROR; }

uint32_t waveOutClose(Device *device) {
    pthread_mutex_lock(&device->lock);
    device->closing = 1;
    pthread_mutex_unlock(&device->lock);
    pthread_join(device->ticker, NULL);
    pthread_mutex_destroy(&device->lock);
    free(device);
    return MMSYSERR_NOERROR;
}
