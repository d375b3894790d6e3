/*
 * Stand-in for the Windows loader (kernel32.dll), which this machine lacks: the three calls that
 * NetcaInterop and WeltanoYSTInterop import, over dlopen. A bare DLL name is looked up on the
 * library path (LD_LIBRARY_PATH), as Windows looks on its DLL path.
 */
#include <dlfcn.h>

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
