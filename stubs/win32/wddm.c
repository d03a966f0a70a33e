/*
 * Stand-in for the cfgmgr32.dll and gdi32.dll calls of WddmTemperatureReader: the display
 * interface list holds the stand-in GPU (gpu.h) alone, and the D3DKMT calls open it and report one
 * physical adapter and its temperature in tenths of a degree.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#include "gpu.h"

#define CR_SUCCESS 0
#define STATUS_SUCCESS 0
#define STATUS_INVALID_PARAMETER ((int32_t)0xC000000D)
#define KMTQAITYPE_PHYSICALADAPTERCOUNT 30
#define KMTQAITYPE_ADAPTERPERFDATA 62
#define STUB_ADAPTER_HANDLE 0x40000001u

typedef struct { uint32_t low; int32_t high; } luid_t;
typedef struct { const uint16_t *name; uint32_t handle; luid_t luid; } open_adapter_t;
typedef struct { uint32_t handle; } close_adapter_t;
typedef struct { uint32_t handle; int32_t type; void *data; uint32_t size; } query_adapter_t;
typedef struct {
    uint32_t physical_index;
    uint64_t memory_frequency, max_memory_frequency, max_memory_frequency_oc, memory_bandwidth, pcie_bandwidth;
    uint32_t fan_rpm, power, temperature;
    uint8_t power_state;
} perf_data_t;

/* The GPU's display interface path: \\?\PCI#VEN_...#instance#{display interface class}. */
static size_t interface_path(char *path, size_t size)
{
    const char *instance = stub_gpu_instance();
    size_t length;
    if (instance == NULL) {
        return 0;
    }
    snprintf(path, size, "\\\\?\\%s#{1ca05180-a699-450a-9a0c-de4fbe3ddd89}", instance);
    for (length = 0; path[length] != '\0'; length++) {
        if (path[length] == '\\' && length >= 4) {
            path[length] = '#';
        }
    }
    return length;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *size, const void *guid, const uint16_t *device, uint32_t flags)
{
    char path[1024];
    size_t length = interface_path(path, sizeof path);
    (void)guid; (void)device; (void)flags;
    /* Characters, with each path's terminator and the list's extra one. */
    *size = length == 0 ? 1 : (uint32_t)length + 2;
    return CR_SUCCESS;
}

uint32_t CM_Get_Device_Interface_ListW(const void *guid, const uint16_t *device, uint16_t *buffer, uint32_t size, uint32_t flags)
{
    char path[1024];
    size_t index, length = interface_path(path, sizeof path);
    (void)guid; (void)device; (void)flags;
    if (size < (length == 0 ? 1 : length + 2)) {
        return 0x1A; /* CR_BUFFER_SMALL */
    }
    for (index = 0; index < length; index++) {
        buffer[index] = (uint16_t)(unsigned char)path[index];
    }
    buffer[length] = 0;
    if (length != 0) {
        buffer[length + 1] = 0;
    }
    return CR_SUCCESS;
}

int32_t D3DKMTOpenAdapterFromDeviceName(open_adapter_t *adapter)
{
    char path[1024];
    size_t index, length = interface_path(path, sizeof path);
    for (index = 0; index < length && adapter->name[index] == (uint16_t)(unsigned char)path[index]; index++) {
    }
    if (length == 0 || index != length || adapter->name[length] != 0) {
        return STATUS_INVALID_PARAMETER;
    }
    adapter->handle = STUB_ADAPTER_HANDLE;
    adapter->luid.low = 1;
    adapter->luid.high = 0;
    return STATUS_SUCCESS;
}

int32_t D3DKMTQueryAdapterInfo(query_adapter_t *query)
{
    if (query->handle != STUB_ADAPTER_HANDLE || query->data == NULL) {
        return STATUS_INVALID_PARAMETER;
    }
    if (query->type == KMTQAITYPE_PHYSICALADAPTERCOUNT && query->size >= sizeof(uint32_t)) {
        *(uint32_t *)query->data = 1;
        return STATUS_SUCCESS;
    }
    if (query->type == KMTQAITYPE_ADAPTERPERFDATA && query->size == sizeof(perf_data_t)) {
        perf_data_t *perf = (perf_data_t *)query->data;
        perf->temperature = (uint32_t)(stub_gpu_temperature() * 10.0 + 0.5);
        return STATUS_SUCCESS;
    }
    return STATUS_INVALID_PARAMETER;
}

int32_t D3DKMTCloseAdapter(close_adapter_t *adapter)
{
    return adapter->handle == STUB_ADAPTER_HANDLE ? STATUS_SUCCESS : STATUS_INVALID_PARAMETER;
}
