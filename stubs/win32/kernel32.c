/*
 * Stand-in for the kernel32.dll calls of the sensor helper (AccessInfo, SystemGpuLibrary):
 * CreateFileW and CloseHandle open a device \\.\NAME when a file NAME is in the folder that
 * WIN32_STUB_DEVICES names, and LoadLibraryExW, GetProcAddress and FreeLibrary load libraries with
 * dlopen. Strings arrive in UTF-16, as Mono passes them for CharSet.Unicode.
 */
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_MOD_NOT_FOUND 126

/* UTF-16 to UTF-8 for the ASCII names these calls take; other characters become '?'. */
static void narrow(const uint16_t *wide, char *text, size_t size)
{
    size_t length = 0;
    while (wide != NULL && wide[length] != 0 && length + 1 < size) {
        text[length] = wide[length] < 0x80 ? (char)wide[length] : '?';
        length++;
    }
    text[length] = '\0';
}

void *CreateFileW(const uint16_t *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[4096], device[1024];
    const char *folder = getenv("WIN32_STUB_DEVICES");
    int handle;
    (void)access; (void)share; (void)security; (void)disposition; (void)flags; (void)template_file;
    narrow(name, device, sizeof device);
    if (folder == NULL || strncmp(device, "\\\\.\\", 4) != 0 || strchr(device + 4, '/') != NULL) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    snprintf(path, sizeof path, "%s/%s", folder, device + 4);
    handle = open(path, O_RDONLY);
    if (handle < 0) {
        errno = ERROR_FILE_NOT_FOUND;
        return (void *)(intptr_t)-1;
    }
    return (void *)(intptr_t)handle;
}

int CloseHandle(void *handle)
{
    return close((int)(intptr_t)handle) == 0;
}

void *LoadLibraryExW(const uint16_t *name, void *file, uint32_t flags)
{
    char path[4096], given[4090];
    void *module;
    (void)file; (void)flags;
    narrow(name, given, sizeof given);
    /* A name without a folder is opened from the working directory, not the library path. */
    snprintf(path, sizeof path, strchr(given, '/') != NULL ? "%s" : "./%s", given);
    module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (module == NULL) {
        errno = ERROR_MOD_NOT_FOUND;
    }
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
