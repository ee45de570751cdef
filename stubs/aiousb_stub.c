/* Stand-in for the board's driver library (AIOUSB.dll), built into libAIOUSB.so off Windows.
 * It simulates up to 8 USB analog-input boards, with only the calls that src/AIOUSB_API makes.
 *
 * Setting: AIOUSB_STUB_DEVICES, comma-separated hex product IDs for device indexes 0, 1, 2 ...;
 * an empty item or "-" leaves that slot empty; unset means one board 8140 at index 0. It is read
 * when the table is first needed and again after ClearDevices.
 *
 * Signal: sample of channel c in scan s (s counted from 1 at each stream start or acquire) is
 * c * 256 + s % 256, as a 16-bit value. Scans run from the start to the end channel that
 * ADC_SetConfig decodes from StartStopCh/StartStopChEx (low nibbles start, high nibbles end).
 * Counter block 0 divides a 10 MHz clock; each of its ticks paces one scan of a stream.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAX_DEVICES 8
#define CONFIG_SIZE 21 /* 16 range bytes, CalibMode, TrigMode, StartStopCh, Oversample, StartStopChEx */
#define BASE_CLOCK_HZ 10000000.0
#define ERROR_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_PARAMETER 87
#define ERROR_BUSY 170
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define DI_NONE 0xFFFFFFFFu
#define DI_FIRST 0xFFFFFFFEu
#define DI_ONLY 0xFFFFFFFDu

typedef void (*ad_callback)(void *pData, unsigned NumDataBytes, unsigned Flags, unsigned Context);

typedef struct {
    unsigned pid;                       /* 0: empty slot */
    unsigned char config[CONFIG_SIZE];
    unsigned start_ch, end_ch;
    unsigned divisor;                   /* 0: counter stopped */
    unsigned block_size, bytes_left;
    int streaming, stop;
    pthread_t thread;
    pthread_cond_t wake;
    unsigned buf_size, context;
    ad_callback callback;
} device;

static pthread_mutex_t table_lock = PTHREAD_MUTEX_INITIALIZER;
static device devices[MAX_DEVICES];
static int table_loaded;

static void load_table(void)
{
    const char *setting = getenv("AIOUSB_STUB_DEVICES");
    if (!setting) setting = "8140";
    memset(devices, 0, sizeof devices);
    for (int i = 0; i < MAX_DEVICES && setting; i++) {
        char *end;
        unsigned long pid = strtoul(setting, &end, 16);
        if (end != setting && (*end == ',' || *end == '\0')) devices[i].pid = (unsigned)pid;
        setting = strchr(setting, ',');
        if (setting) setting++;
    }
    for (int i = 0; i < MAX_DEVICES; i++) {
        pthread_condattr_t attr;
        pthread_condattr_init(&attr);
        pthread_condattr_setclock(&attr, CLOCK_MONOTONIC);
        pthread_cond_init(&devices[i].wake, &attr);
        pthread_condattr_destroy(&attr);
    }
    table_loaded = 1;
}

/* Locks the table and finds the device; on failure unlocks and gives NULL with the error. */
static device *lock_device(unsigned index, unsigned *error)
{
    pthread_mutex_lock(&table_lock);
    if (!table_loaded) load_table();
    int found = -1, present = 0;
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].pid) {
            present++;
            if (found < 0) found = i;
        }
    if (index == DI_ONLY && present != 1) found = -1;
    else if (index < MAX_DEVICES) found = devices[index].pid ? (int)index : -1;
    else if (index != DI_ONLY && index != DI_FIRST) found = -1;
    if (found < 0) {
        pthread_mutex_unlock(&table_lock);
        *error = ERROR_DEVICE_NOT_CONNECTED;
        return NULL;
    }
    *error = ERROR_SUCCESS;
    return &devices[found];
}

static unsigned short sample(unsigned channel, unsigned scan)
{
    return (unsigned short)(channel * 256 + scan % 256);
}

static unsigned set_clock(device *d, double *hz)
{
    if (*hz <= 0) {
        d->divisor = 0;
        *hz = 0;
    } else {
        double divisor = BASE_CLOCK_HZ / *hz + 0.5;
        d->divisor = divisor < 2 ? 2 : divisor > 4294967295.0 ? 4294967295u : (unsigned)divisor;
        *hz = BASE_CLOCK_HZ / d->divisor;
    }
    pthread_cond_signal(&d->wake);
    return ERROR_SUCCESS;
}

static void *stream_main(void *arg)
{
    device *d = arg;
    unsigned short *block = malloc(d->buf_size);
    unsigned fill = 0, scan = 1, scheduled = 0;
    struct timespec next;
    pthread_mutex_lock(&table_lock);
    while (!d->stop) {
        if (!d->divisor) {
            pthread_cond_wait(&d->wake, &table_lock);
            scheduled = 0;
            continue;
        }
        long long period_ns = (long long)(1e9 * d->divisor / BASE_CLOCK_HZ);
        if (!scheduled) clock_gettime(CLOCK_MONOTONIC, &next);
        next.tv_sec += (next.tv_nsec + period_ns) / 1000000000;
        next.tv_nsec = (next.tv_nsec + period_ns) % 1000000000;
        scheduled = 1;
        if (pthread_cond_timedwait(&d->wake, &table_lock, &next) != ETIMEDOUT) {
            scheduled = 0; /* stopped or clock changed: start the schedule anew */
            continue;
        }
        for (unsigned ch = d->start_ch; ch <= d->end_ch; ch++) {
            block[fill++] = sample(ch, scan);
            if (fill * 2 >= d->buf_size) {
                pthread_mutex_unlock(&table_lock);
                d->callback(block, d->buf_size, 0, d->context);
                pthread_mutex_lock(&table_lock);
                fill = 0;
            }
        }
        scan++;
    }
    pthread_mutex_unlock(&table_lock);
    free(block);
    return NULL;
}

/* Called and returns with the table locked; a new stream can start only once this one is joined. */
static void end_stream(device *d)
{
    d->stop = 1;
    pthread_cond_signal(&d->wake);
    pthread_mutex_unlock(&table_lock);
    pthread_join(d->thread, NULL);
    pthread_mutex_lock(&table_lock);
    d->streaming = 0;
}

unsigned ClearDevices(void)
{
    pthread_mutex_lock(&table_lock);
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].streaming && !devices[i].stop) end_stream(&devices[i]);
    load_table();
    pthread_mutex_unlock(&table_lock);
    return ERROR_SUCCESS;
}

unsigned GetDevices(void)
{
    unsigned mask = 0;
    pthread_mutex_lock(&table_lock);
    if (!table_loaded) load_table();
    for (int i = 0; i < MAX_DEVICES; i++)
        if (devices[i].pid) mask |= 1u << i;
    pthread_mutex_unlock(&table_lock);
    return mask;
}

unsigned QueryDeviceInfo(unsigned DeviceIndex, unsigned *pPID, unsigned *pNameSize, char *pName,
                         unsigned *pDIOBytes, unsigned *pCounters)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    char name[64];
    unsigned length = (unsigned)snprintf(name, sizeof name, "Simulated AI %04X", d->pid);
    if (length > *pNameSize) length = *pNameSize;
    memcpy(pName, name, length);
    *pNameSize = length;
    *pPID = d->pid;
    *pDIOBytes = 2;
    *pCounters = 1;
    pthread_mutex_unlock(&table_lock);
    return ERROR_SUCCESS;
}

unsigned GetDeviceSerialNumber(unsigned DeviceIndex, uint64_t *pSerialNumber)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    *pSerialNumber = ((uint64_t)d->pid << 32) | (uint64_t)(0x1000 + (d - devices));
    pthread_mutex_unlock(&table_lock);
    return ERROR_SUCCESS;
}

unsigned ADC_SetConfig(unsigned DeviceIndex, unsigned char *pConfigBuf, unsigned *ConfigBufSize)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    if (*ConfigBufSize < CONFIG_SIZE) error = ERROR_INVALID_PARAMETER;
    else {
        memcpy(d->config, pConfigBuf, CONFIG_SIZE);
        unsigned char ch = d->config[18], chEx = d->config[20];
        d->start_ch = ((chEx & 0x0F) << 4) | (ch & 0x0F);
        d->end_ch = (chEx & 0xF0) | (ch >> 4);
        if (d->end_ch < d->start_ch) d->end_ch = d->start_ch;
        *ConfigBufSize = CONFIG_SIZE;
    }
    pthread_mutex_unlock(&table_lock);
    return error;
}

unsigned ADC_SetCal(unsigned DeviceIndex, const char *CalFileName)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    pthread_mutex_unlock(&table_lock);
    if (strcmp(CalFileName, ":AUTO:") == 0 || strcmp(CalFileName, ":NONE:") == 0) return ERROR_SUCCESS;
    FILE *file = fopen(CalFileName, "rb");
    if (!file) return ERROR_FILE_NOT_FOUND;
    fclose(file);
    return ERROR_SUCCESS;
}

unsigned ADC_QueryCal(unsigned DeviceIndex)
{
    unsigned error;
    if (lock_device(DeviceIndex, &error)) pthread_mutex_unlock(&table_lock);
    return error;
}

unsigned CTR_StartOutputFreq(unsigned DeviceIndex, unsigned BlockIndex, double *pHz)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    error = BlockIndex == 0 ? set_clock(d, pHz) : ERROR_INVALID_PARAMETER;
    pthread_mutex_unlock(&table_lock);
    return error;
}

unsigned ADC_BulkContinuousCallbackStart(unsigned DeviceIndex, unsigned BufSize, unsigned BaseBufCount,
                                         unsigned Context, ad_callback Callback)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    (void)BaseBufCount;
    if (d->streaming) error = ERROR_BUSY;
    else if (BufSize < 2 || BufSize % 2 || !Callback) error = ERROR_INVALID_PARAMETER;
    else {
        d->buf_size = BufSize;
        d->context = Context;
        d->callback = Callback;
        d->stop = 0;
        d->streaming = 1;
        pthread_create(&d->thread, NULL, stream_main, d);
    }
    pthread_mutex_unlock(&table_lock);
    return error;
}

unsigned ADC_BulkContinuousCallbackStartClocked(unsigned DeviceIndex, unsigned BufSize, unsigned BaseBufCount,
                                                unsigned Context, ad_callback Callback, double *pHz)
{
    unsigned error = ADC_BulkContinuousCallbackStart(DeviceIndex, BufSize, BaseBufCount, Context, Callback);
    return error ? error : CTR_StartOutputFreq(DeviceIndex, 0, pHz);
}

unsigned ADC_BulkContinuousEnd(unsigned DeviceIndex, unsigned *pIOStatus)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    if (!d->streaming || d->stop) {
        pthread_mutex_unlock(&table_lock);
        return ERROR_INVALID_FUNCTION;
    }
    ad_callback callback = d->callback;
    unsigned context = d->context;
    end_stream(d);
    pthread_mutex_unlock(&table_lock);
    callback(NULL, 0, 2, context);
    *pIOStatus = 0;
    return ERROR_SUCCESS;
}

unsigned ADC_BulkAcquire(unsigned DeviceIndex, unsigned BufSize, unsigned short *pBuf)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    unsigned ch = d->start_ch, scan = 1;
    for (d->bytes_left = BufSize & ~1u; d->bytes_left > 0; d->bytes_left -= 2) {
        *pBuf++ = sample(ch, scan);
        if (++ch > d->end_ch) {
            ch = d->start_ch;
            scan++;
        }
    }
    pthread_mutex_unlock(&table_lock);
    return ERROR_SUCCESS;
}

unsigned ADC_BulkPoll(unsigned DeviceIndex, unsigned *BytesLeft)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    *BytesLeft = d->bytes_left;
    pthread_mutex_unlock(&table_lock);
    return ERROR_SUCCESS;
}

unsigned AIOUSB_SetStreamingBlockSize(unsigned DeviceIndex, unsigned BlockSize)
{
    unsigned error;
    device *d = lock_device(DeviceIndex, &error);
    if (!d) return error;
    if (BlockSize == 0 || BlockSize % 256) error = ERROR_INVALID_PARAMETER;
    else d->block_size = BlockSize;
    pthread_mutex_unlock(&table_lock);
    return error;
}
