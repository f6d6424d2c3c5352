/* Stand-in for Windows kernel32 under Mono (libkernel32.so, reached through the plug-in's dllmap): LoadLibrary,
   GetProcAddress and FreeLibrary on dlopen, dlsym and dlclose. LoadLibrary looks in this library's own folder
   first, as Windows looks in the program's folder. What it loads stays resident after FreeLibrary, as a printer keeps
   its state while its driver is unloaded and loaded again. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <stdio.h>
#include <string.h>

void *LoadLibrary(const char *name)
{
    Dl_info info;
    if (strchr(name, '/') == NULL && dladdr((void *)LoadLibrary, &info) && info.dli_fname != NULL) {
        char self[4096], path[4096];
        snprintf(self, sizeof self, "%s", info.dli_fname);
        snprintf(path, sizeof path, "%s/%s", dirname(self), name);
        void *handle = dlopen(path, RTLD_NOW | RTLD_LOCAL | RTLD_NODELETE);
        if (handle != NULL)
            return handle;
    }
    return dlopen(name, RTLD_NOW | RTLD_LOCAL | RTLD_NODELETE);
}

void *GetProcAddress(void *module, const char *name)
{
    return module != NULL ? dlsym(module, name) : NULL;
}

int FreeLibrary(void *module)
{
    return module != NULL && dlclose(module) == 0;
}
