/*
 * Stand-in for a Windows AMD display driver: the one stand-in GPU that the ADL, ADLX and WDDM
 * stand-ins report. WIN32_STUB_GPU_INSTANCE is its PnP instance id (such as
 * PCI\VEN_1002&DEV_73BF&SUBSYS_0E3A1002&REV_C1\4&1A2B3C&0&0008) and WIN32_STUB_GPU_TEMPERATURE its
 * temperature in degrees Celsius; without an instance id there is no GPU.
 */
#ifndef WIN32_STUB_GPU_H
#define WIN32_STUB_GPU_H

#include <stdlib.h>

static inline const char *stub_gpu_instance(void)
{
    const char *instance = getenv("WIN32_STUB_GPU_INSTANCE");
    return instance != NULL && instance[0] != '\0' ? instance : NULL;
}

static inline double stub_gpu_temperature(void)
{
    const char *text = getenv("WIN32_STUB_GPU_TEMPERATURE");
    return text != NULL ? atof(text) : 0.0;
}

#endif
