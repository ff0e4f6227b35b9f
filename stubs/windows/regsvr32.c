/*
 * Stand-in for Windows' regsvr32.exe on Linux, laid out as <folder>/System32/regsvr32.exe so that
 * windir=<folder> finds it: regsvr32.exe [/u] [/s] <dll> loads the dll and calls its
 * DllRegisterServer, or DllUnregisterServer with /u.
 * Exit codes: 0 done, 1 bad arguments, 3 the dll can't be loaded, 4 it lacks the entry point,
 * 5 the entry point returned a failed HRESULT.
 */
#include <dlfcn.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

typedef int (*entry_point)(void);

int main(int argc, char **argv)
{
    int unregister = 0, silent = 0;
    const char *dll = NULL;
    for (int i = 1; i < argc; i++)
    {
        if (strcasecmp(argv[i], "/u") == 0)
        {
            unregister = 1;
        }
        else if (strcasecmp(argv[i], "/s") == 0)
        {
            silent = 1;
        }
        else if (!dll)
        {
            dll = argv[i];
        }
        else
        {
            dll = NULL;
            break;
        }
    }
    if (!dll)
    {
        fprintf(stderr, "usage: regsvr32.exe [/u] [/s] <dll>\n");
        return 1;
    }

    const char *name = unregister ? "DllUnregisterServer" : "DllRegisterServer";
    void *module = dlopen(dll, RTLD_NOW | RTLD_LOCAL);
    if (!module)
    {
        if (!silent)
        {
            fprintf(stderr, "The module \"%s\" failed to load: %s\n", dll, dlerror());
        }
        return 3;
    }

    entry_point function = (entry_point)dlsym(module, name);
    if (!function)
    {
        if (!silent)
        {
            fprintf(stderr, "The entry-point %s was not found in \"%s\".\n", name, dll);
        }
        dlclose(module);
        return 4;
    }

    int hresult = function();
    dlclose(module);
    if (hresult < 0)
    {
        if (!silent)
        {
            fprintf(stderr, "%s in \"%s\" failed with HRESULT 0x%08X.\n", name, dll, (unsigned int)hresult);
        }
        return 5;
    }
    if (!silent)
    {
        printf("%s in \"%s\" succeeded.\n", name, dll);
    }
    return 0;
}
