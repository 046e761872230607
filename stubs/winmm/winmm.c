/*
 * Stand-in for the Windows playback device behind winmm.dll's waveOut calls, which can't be had here.
 * Only the calls NAudio's WaveOutEvent makes (and WaveOut.DeviceCount): one device that accepts the
 * wave buffers written to it and "plays" each in real time by the format's byte rate, in the order
 * written, without sound. A played buffer is marked the way winmm marks it: WHDR_INQUEUE cleared and
 * WHDR_DONE set. WaveOutEvent waits on its callback event with its latency as timeout and then reads
 * those flags; under Mono that event's handle is not an OS event this library could set, so the flags
 * alone carry the completion. waveOutReset returns every queued buffer at once. A closed or unknown
 * handle is refused with MMSYSERR_INVALHANDLE, as WaveOutEvent's playback thread can still write after
 * Dispose closed the device.
 * Built by BelbeFen.csproj (target BuildWinmmStandIn) with gcc into libwinmm.so, the name Mono probes
 * for DllImport("winmm.dll"), beside the launcher and the test assembly.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>

#define EXPORT __attribute__((visibility("default")))

enum { MMSYSERR_NOERROR = 0, MMSYSERR_BADDEVICEID = 2, MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7,
       MMSYSERR_INVALPARAM = 11, WAVERR_BADFORMAT = 32 };
enum { WHDR_DONE = 1, WHDR_PREPARED = 2, WHDR_INQUEUE = 16 };

#pragma pack(push, 2)
typedef struct { int16_t tag; int16_t channels; int32_t rate; int32_t avg_bytes; int16_t align; int16_t bits; } wave_format;
#pragma pack(pop)

typedef struct wave_header {
    char *data; int32_t length; int32_t recorded; intptr_t user; int32_t flags; int32_t loops;
    struct wave_header *next; intptr_t reserved;
} wave_header;

typedef struct queued { wave_header *header; struct queued *next; } queued;

typedef struct device {
    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    queued *head, *tail;
    int32_t avg_bytes;
    int closing;
    uint64_t generation; /* bumped by reset, so the buffer being played is abandoned */
    struct device *next_open;
} device;

/* The open devices; every call looks its handle up here and holds this lock while it uses it. */
static pthread_mutex_t registry = PTHREAD_MUTEX_INITIALIZER;
static device *open_devices;

static device *find(device *d) {
    device *o = open_devices;
    while (o && o != d) o = o->next_open;
    return o;
}

static void mark_done(wave_header *h) { h->flags = (h->flags & ~WHDR_INQUEUE) | WHDR_DONE; }

static void *play(void *arg) {
    device *d = arg;
    pthread_mutex_lock(&d->lock);
    while (!d->closing) {
        if (!d->head) { pthread_cond_wait(&d->wake, &d->lock); continue; }
        queued *q = d->head;
        uint64_t generation = d->generation;
        struct timespec until;
        clock_gettime(CLOCK_REALTIME, &until);
        long long ns = (long long)q->header->length * 1000000000LL / d->avg_bytes;
        until.tv_sec += ns / 1000000000LL;
        until.tv_nsec += ns % 1000000000LL;
        if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
        int waited = 0;
        while (!d->closing && d->generation == generation && waited != ETIMEDOUT)
            waited = pthread_cond_timedwait(&d->wake, &d->lock, &until);
        if (d->closing || d->generation != generation)
            continue;
        d->head = q->next;
        if (!d->head) d->tail = NULL;
        mark_done(q->header);
        free(q);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

EXPORT int32_t waveOutGetNumDevs(void) { return 1; }

EXPORT int32_t waveOutOpen(device **handle, intptr_t device_id, const wave_format *format,
                           intptr_t callback, intptr_t instance, int32_t flags) {
    (void)callback; (void)instance; (void)flags;
    if (!handle || !format) return MMSYSERR_INVALPARAM;
    if (device_id != 0 && device_id != -1) return MMSYSERR_BADDEVICEID;
    if ((format->tag != 1 && format->tag != 3 && (uint16_t)format->tag != 0xFFFE) || format->avg_bytes <= 0)
        return WAVERR_BADFORMAT;
    device *d = calloc(1, sizeof *d);
    if (!d) return MMSYSERR_NOMEM;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->wake, NULL);
    d->avg_bytes = format->avg_bytes;
    if (pthread_create(&d->thread, NULL, play, d) != 0) { free(d); return MMSYSERR_NOMEM; }
    pthread_mutex_lock(&registry);
    d->next_open = open_devices;
    open_devices = d;
    pthread_mutex_unlock(&registry);
    *handle = d;
    return MMSYSERR_NOERROR;
}

/* Runs op on an open device under the registry lock; an unknown handle gives MMSYSERR_INVALHANDLE. */
#define WITH_DEVICE(d, op) do { \
    int32_t result_; \
    pthread_mutex_lock(&registry); \
    result_ = find(d) ? (op) : MMSYSERR_INVALHANDLE; \
    pthread_mutex_unlock(&registry); \
    return result_; } while (0)

static int32_t prepare(wave_header *h) {
    if (!h) return MMSYSERR_INVALPARAM;
    h->flags = (h->flags | WHDR_PREPARED) & ~WHDR_DONE;
    return MMSYSERR_NOERROR;
}

EXPORT int32_t waveOutPrepareHeader(device *d, wave_header *h, int32_t size) {
    (void)size;
    WITH_DEVICE(d, prepare(h));
}

static int32_t write_header(device *d, wave_header *h) {
    if (!h || !(h->flags & WHDR_PREPARED)) return MMSYSERR_INVALPARAM;
    queued *q = calloc(1, sizeof *q);
    if (!q) return MMSYSERR_NOMEM;
    q->header = h;
    pthread_mutex_lock(&d->lock);
    h->flags = (h->flags & ~WHDR_DONE) | WHDR_INQUEUE;
    if (d->tail) d->tail->next = q; else d->head = q;
    d->tail = q;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

EXPORT int32_t waveOutWrite(device *d, wave_header *h, int32_t size) {
    (void)size;
    WITH_DEVICE(d, write_header(d, h));
}

/* Returns every queued buffer as done; with only set, it drops just that one (it is being released). */
static void release(device *d, wave_header *only) {
    queued **link = &d->head, *q, *playing = d->head;
    d->tail = NULL;
    while ((q = *link)) {
        if (only && q->header != only) { d->tail = q; link = &q->next; continue; }
        *link = q->next;
        mark_done(q->header);
        free(q);
    }
    if (d->head != playing) d->generation++;
    pthread_cond_broadcast(&d->wake);
}

static int32_t unprepare(device *d, wave_header *h) {
    if (!h) return MMSYSERR_INVALPARAM;
    pthread_mutex_lock(&d->lock);
    if (h->flags & WHDR_INQUEUE) release(d, h);
    h->flags &= ~WHDR_PREPARED;
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

EXPORT int32_t waveOutUnprepareHeader(device *d, wave_header *h, int32_t size) {
    (void)size;
    WITH_DEVICE(d, unprepare(d, h));
}

static int32_t reset(device *d) {
    pthread_mutex_lock(&d->lock);
    release(d, NULL);
    pthread_mutex_unlock(&d->lock);
    return MMSYSERR_NOERROR;
}

EXPORT int32_t waveOutReset(device *d) {
    WITH_DEVICE(d, reset(d));
}

EXPORT int32_t waveOutClose(device *d) {
    pthread_mutex_lock(&registry);
    device **link = &open_devices;
    while (*link && *link != d) link = &(*link)->next_open;
    if (!*link) { pthread_mutex_unlock(&registry); return MMSYSERR_INVALHANDLE; }
    *link = d->next_open;
    pthread_mutex_lock(&d->lock);
    release(d, NULL);
    d->closing = 1;
    pthread_cond_broadcast(&d->wake);
    pthread_mutex_unlock(&d->lock);
    pthread_mutex_unlock(&registry);
    pthread_join(d->thread, NULL);
    pthread_mutex_destroy(&d->lock);
    pthread_cond_destroy(&d->wake);
    free(d);
    return MMSYSERR_NOERROR;
}
