/*
 * kernel32.c - a plain stand-in for kernel32.dll on Linux.
 *
 * DllHost.cs imports LoadLibrary, GetProcAddress and FreeLibrary from
 * "kernel32.dll". Under Mono, Obtanix.Grouper.PluginLoader.dll.config maps that
 * name to libkernel32.so (this file, built by stubs/build.sh), and these three
 * functions forward to dlopen, dlsym and dlclose. Nothing else of kernel32 is
 * provided.
 */
#include <dlfcn.h>
#include <stdio.h>

/* HMODULE LoadLibrary(LPCSTR): NULL on failure (dlerror goes to stderr). */
void *LoadLibrary(const char *path)
{
    void *h = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    if (h == NULL)
        fprintf(stderr, "kernel32 stand-in: LoadLibrary(%s): %s\n", path ? path : "(null)", dlerror());
    return h;
}

/* FARPROC GetProcAddress(HMODULE, LPCSTR): NULL when the export is missing. */
void *GetProcAddress(void *module, const char *name)
{
    if (module == NULL || name == NULL)
        return NULL;
    return dlsym(module, name);
}

/* BOOL FreeLibrary(HMODULE): nonzero on success, as a 4-byte BOOL. */
int FreeLibrary(void *module)
{
    if (module == NULL)
        return 0;
    return dlclose(module) == 0;
}
