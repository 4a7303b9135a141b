/* Stand-in for the four kernel32.dll functions that the Sberbank driver's loader (Kernel32Native) calls.
 * Mono maps "kernel32.dll" to its own runtime, so the driver's .dll.config maps it (dllmap) to this library:
 * LoadLibrary = dlopen, GetProcAddress = dlsym, FreeLibrary = dlclose, GlobalFree = free. */
#include <dlfcn.h>
#include <stdlib.h>

void *LoadLibrary(const char *path)
{
    return dlopen(path, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

void *GlobalFree(void *memory)
{
    free(memory);
    return NULL;
}
