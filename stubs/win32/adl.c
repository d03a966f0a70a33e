/*
 * Stand-in for the AMD ADL library (atiadlxx.dll): the five ADL2_ calls of AdlTemperatureReader,
 * reporting the stand-in GPU (gpu.h) as the only adapter, with PM log channel 8 supported and
 * holding its temperature.
 */
#include <stdint.h>
#include <string.h>

#include "gpu.h"

#define ADL_OK 0
#define ADL_ERR (-1)
#define ADL_ERR_INVALID_PARAM (-3)
#define TEMPERATURE_CHANNEL 8

typedef void *(*adl_allocate_t)(int size);

typedef struct {
    int size, index;
    char udid[256];
    int bus, device, function, vendor;
    char name[256], display[256];
    int present, exist;
    char driver_path[256], driver_path_ext[256], pnp[256];
    int os_index;
} adapter_info_t;

typedef struct { int supported, value; } pm_sensor_t;
typedef struct { int size; pm_sensor_t sensors[256]; } pm_log_output_t;

static int context_token;

int ADL2_Main_Control_Create(adl_allocate_t allocate, int connected, void **context)
{
    (void)allocate; (void)connected;
    *context = &context_token;
    return ADL_OK;
}

int ADL2_Main_Control_Destroy(void *context)
{
    return context == &context_token ? ADL_OK : ADL_ERR_INVALID_PARAM;
}

int ADL2_Adapter_NumberOfAdapters_Get(void *context, int *count)
{
    if (context != &context_token) {
        return ADL_ERR_INVALID_PARAM;
    }
    *count = stub_gpu_instance() != NULL ? 1 : 0;
    return ADL_OK;
}

int ADL2_Adapter_AdapterInfo_Get(void *context, adapter_info_t *buffer, int size)
{
    const char *instance = stub_gpu_instance();
    if (context != &context_token || instance == NULL || size < (int)sizeof(adapter_info_t)) {
        return ADL_ERR_INVALID_PARAM;
    }
    memset(buffer, 0, sizeof *buffer);
    buffer->size = (int)sizeof *buffer;
    buffer->vendor = 0x1002;
    buffer->present = 1;
    buffer->exist = 1;
    strncpy(buffer->name, "AMD Radeon stand-in", sizeof buffer->name - 1);
    strncpy(buffer->pnp, instance, sizeof buffer->pnp - 1);
    return ADL_OK;
}

int ADL2_New_QueryPMLogData_Get(void *context, int adapter, pm_log_output_t *output)
{
    if (context != &context_token || adapter != 0 || stub_gpu_instance() == NULL) {
        return ADL_ERR_INVALID_PARAM;
    }
    memset(output->sensors, 0, sizeof output->sensors);
    output->sensors[TEMPERATURE_CHANNEL].supported = 1;
    output->sensors[TEMPERATURE_CHANNEL].value = (int)(stub_gpu_temperature() + 0.5);
    return ADL_OK;
}
