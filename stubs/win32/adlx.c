/*
 * Stand-in for the AMD ADLX library (amdadlx64.dll): ADLXQueryFullVersion, ADLXInitialize,
 * ADLXTerminate and interface objects whose method tables answer at the slots that
 * AdlxTemperatureReader calls (Release at slot 1). The system lists the stand-in GPU (gpu.h); its
 * metrics carry its temperature and a timestamp that moves with time.
 */
#include <stdint.h>
#include <time.h>

#include "gpu.h"

#define ADLX_OK 0
#define ADLX_INVALID_ARGS 2
#define ADLX_FULL_VERSION 0x0001000300000000ULL

typedef void *method_t;
/* A COM-style object: a pointer to its method table. */
typedef struct { method_t *table; } object_t;

static int release(object_t *self) { (void)self; return ADLX_OK; }

/* The GPU: slot 9 gives its PnP string. */
static int gpu_pnp_string(object_t *self, const char **text) { (void)self; *text = stub_gpu_instance(); return *text != NULL ? ADLX_OK : ADLX_INVALID_ARGS; }
static method_t gpu_table[16] = { [1] = (method_t)release, [9] = (method_t)gpu_pnp_string };
static object_t gpu = { gpu_table };

/* The GPU list: slot 3 is its size, slot 11 the item at an index. */
static uint32_t list_size(object_t *self) { (void)self; return stub_gpu_instance() != NULL ? 1 : 0; }
static int list_at(object_t *self, uint32_t index, object_t **item)
{
    (void)self;
    *item = index < list_size(self) ? &gpu : NULL;
    return *item != NULL ? ADLX_OK : ADLX_INVALID_ARGS;
}
static method_t list_table[16] = { [1] = (method_t)release, [3] = (method_t)list_size, [11] = (method_t)list_at };
static object_t list = { list_table };

/* Metrics support: slot 6 tells whether the GPU temperature is supported. */
static int support_temperature(object_t *self, uint8_t *supported) { (void)self; *supported = 1; return ADLX_OK; }
static method_t support_table[16] = { [1] = (method_t)release, [6] = (method_t)support_temperature };
static object_t support = { support_table };

/* Current GPU metrics: slot 3 is the timestamp in milliseconds, slot 7 the temperature. */
static int metrics_timestamp(object_t *self, int64_t *milliseconds)
{
    struct timespec now;
    (void)self;
    clock_gettime(CLOCK_MONOTONIC, &now);
    *milliseconds = (int64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
    return ADLX_OK;
}
static int metrics_temperature(object_t *self, double *celsius) { (void)self; *celsius = stub_gpu_temperature(); return ADLX_OK; }
static method_t metrics_table[16] = { [1] = (method_t)release, [3] = (method_t)metrics_timestamp, [7] = (method_t)metrics_temperature };
static object_t metrics = { metrics_table };

/* Performance monitoring services: slot 18 gives current metrics, slot 21 metrics support. */
static int services_metrics(object_t *self, object_t *forGpu, object_t **value) { (void)self; *value = forGpu == &gpu ? &metrics : NULL; return *value != NULL ? ADLX_OK : ADLX_INVALID_ARGS; }
static int services_support(object_t *self, object_t *forGpu, object_t **value) { (void)self; *value = forGpu == &gpu ? &support : NULL; return *value != NULL ? ADLX_OK : ADLX_INVALID_ARGS; }
static method_t services_table[24] = { [1] = (method_t)release, [18] = (method_t)services_metrics, [21] = (method_t)services_support };
static object_t services = { services_table };

/* The system: slot 1 gives the GPU list, slot 9 the performance monitoring services. */
static int system_gpus(object_t *self, object_t **value) { (void)self; *value = &list; return ADLX_OK; }
static int system_services(object_t *self, object_t **value) { (void)self; *value = &services; return ADLX_OK; }
static method_t system_table[16] = { [1] = (method_t)system_gpus, [9] = (method_t)system_services };
static object_t adlx_system = { system_table };

int ADLXQueryFullVersion(uint64_t *version)
{
    *version = ADLX_FULL_VERSION;
    return ADLX_OK;
}

int ADLXInitialize(uint64_t version, object_t **system)
{
    *system = version == ADLX_FULL_VERSION ? &adlx_system : NULL;
    return *system != NULL ? ADLX_OK : ADLX_INVALID_ARGS;
}

int ADLXTerminate(void)
{
    return ADLX_OK;
}
