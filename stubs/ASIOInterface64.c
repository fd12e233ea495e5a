/*
 * Stand-in for ASIOInterface64.dll, the native ASIO interface library, and a simulated input
 * device behind it, for machines without ASIO. It exports the entries that AsioWrapper calls.
 * Two drivers differ in their number of input channels. While a measurement runs, one thread
 * writes a block of every channel once per block period (paced in real time) and calls the
 * callback on that thread. Channel c carries fullscale_c * sin(2 pi 1000 (c+1) n / rate), n counting
 * samples from the start of the measurement. Until a block is handed back with
 * ASIOInterfaceReleaseData, the device waits: it makes no new block and no further callback.
 */
#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <time.h>

#define MAX_CHANNELS 4
#define MAX_BLOCK 4096

typedef void (*DataAvailableCallback)(void);

static const struct { const char *name; unsigned int channels; } drivers[] = {
    { "ASIO Stand-in 2 In", 2 },
    { "ASIO Stand-in 4 In", 4 },
};
static const unsigned int driverCount = sizeof drivers / sizeof drivers[0];

static int loaded = -1;
static double sampleRate = 48000;
static unsigned int blockLength = 256;
static double fullScale[MAX_CHANNELS];
static double buffers[MAX_CHANNELS][MAX_BLOCK];
static DataAvailableCallback callback;
static pthread_t thread;
static volatile int running, pending;
static char lastError[256], text[256];

static int Fail(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    vsnprintf(lastError, sizeof lastError, format, args);
    va_end(args);
    return 0;
}

static unsigned int Channels(void)
{
    return loaded < 0 ? 0 : drivers[loaded].channels;
}

static void *DeviceThread(void *arg)
{
    const long long period = (long long)(1e9 * blockLength / sampleRate);
    unsigned long long n = 0;
    struct timespec next;
    (void)arg;
    clock_gettime(CLOCK_MONOTONIC, &next);
    while (running)
    {
        next.tv_nsec += period;
        next.tv_sec += next.tv_nsec / 1000000000;
        next.tv_nsec %= 1000000000;
        clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &next, NULL);
        if (!running)
            break;
        if (!pending)
        {
            for (unsigned int c = 0; c < Channels(); c++)
                for (unsigned int i = 0; i < blockLength; i++)
                    buffers[c][i] = fullScale[c] * sin(2.0 * M_PI * 1000.0 * (c + 1) * (double)(n + i) / sampleRate);
            n += blockLength;
            pending = 1;
            callback();
        }
    }
    return NULL;
}

int ASIOInterfaceMeasurementStop(void)
{
    if (running)
    {
        running = 0;
        pthread_join(thread, NULL);
    }
    pending = 0;
    return 1;
}

void ASIOInterfaceExit(void)
{
    ASIOInterfaceMeasurementStop();
    loaded = -1;
}

int ASIOInterfaceInitialize(int bDebugFunctionCall, int bDebugFunctionCallDuringAcquisition)
{
    (void)bDebugFunctionCall;
    (void)bDebugFunctionCallDuringAcquisition;
    ASIOInterfaceExit();
    sampleRate = 48000;
    blockLength = 256;
    for (int c = 0; c < MAX_CHANNELS; c++)
        fullScale[c] = 1.0;
    lastError[0] = '\0';
    return (int)driverCount;
}

const char *ASIOInterfaceGetLastErrorA(void)
{
    return lastError;
}

void ASIOInterfaceClearLastError(void)
{
    lastError[0] = '\0';
}

const char *ASIOInterfaceGetDriverName(unsigned int uIndex)
{
    if (uIndex >= driverCount)
    {
        Fail("GetDriverName: no driver %u (%u drivers)", uIndex, driverCount);
        return "";
    }
    return drivers[uIndex].name;
}

int ASIOInterfaceLoadDriver(unsigned int uIndex)
{
    if (uIndex >= driverCount)
        return Fail("LoadDriver: no driver %u (%u drivers)", uIndex, driverCount);
    ASIOInterfaceMeasurementStop();
    loaded = (int)uIndex;
    return 1;
}

const char *ASIOInterfaceGetDriverInfoA(void)
{
    if (loaded < 0)
    {
        Fail("GetDriverInfo: no driver loaded");
        return "";
    }
    snprintf(text, sizeof text, "%s: %u inputs, %.0f Hz, %u samples per block",
             drivers[loaded].name, Channels(), sampleRate, blockLength);
    return text;
}

unsigned int ASIOInterfaceGetNumberChannelsAI(void)
{
    return Channels();
}

int ASIOInterfaceIsSampleRateAllowed(double dSampleRate)
{
    return dSampleRate == 44100 || dSampleRate == 48000 || dSampleRate == 96000;
}

int ASIOInterfaceSetSampleRate(double dSampleRate)
{
    if (!ASIOInterfaceIsSampleRateAllowed(dSampleRate))
        return Fail("SetSampleRate: %g Hz not allowed (44100, 48000, 96000)", dSampleRate);
    sampleRate = dSampleRate;
    return 1;
}

unsigned int ASIOInterfaceSetBufferSize(unsigned int uBufferSize)
{
    if (running)
        return Fail("SetBufferSize: measurement running");
    if (uBufferSize < 32 || uBufferSize > MAX_BLOCK)
        return Fail("SetBufferSize: %u samples outside 32..%u", uBufferSize, MAX_BLOCK);
    blockLength = uBufferSize;
    return 1;
}

int ASIOInterfaceSetFullScale(unsigned int uChan, double dFullScale)
{
    if (uChan >= Channels())
        return Fail("SetFullScale: no channel %u (%u inputs)", uChan, Channels());
    if (!(dFullScale > 0))
        return Fail("SetFullScale: full scale %g not above 0", dFullScale);
    fullScale[uChan] = dFullScale;
    return 1;
}

int ASIOInterfaceControlPanel(void)
{
    return loaded < 0 ? Fail("ControlPanel: no driver loaded") : 1;
}

int ASIOInterfaceGetChannelBufferPointer(unsigned int uChan, double **pdBuf, unsigned int *puLength)
{
    if (uChan >= Channels())
        return Fail("GetChannelBufferPointer: no channel %u (%u inputs)", uChan, Channels());
    *pdBuf = buffers[uChan];
    *puLength = blockLength;
    return 1;
}

void ASIOInterfaceSetCallbackPtr(DataAvailableCallback pfCallback)
{
    callback = pfCallback;
}

int ASIOInterfaceMeasurementRunning(void)
{
    return running;
}

int ASIOInterfaceMeasurementStart(void)
{
    if (loaded < 0)
        return Fail("MeasurementStart: no driver loaded");
    if (callback == NULL)
        return Fail("MeasurementStart: no callback set");
    if (running)
        return Fail("MeasurementStart: measurement already running");
    pending = 0;
    running = 1;
    if (pthread_create(&thread, NULL, DeviceThread, NULL) != 0)
    {
        running = 0;
        return Fail("MeasurementStart: no thread");
    }
    return 1;
}

void ASIOInterfaceReleaseData(void)
{
    pending = 0;
}
