/*
 * Stand-in for the application's registrable COM dlls (LotusNotesConnectors.dll, SearchPlatform.dll,
 * SearchPlatformPlugins.dll and the *PS.dll proxy dlls), which are installed beside it and are
 * not part of these sources. Copied under those names, it records its registration beside itself:
 * DllRegisterServer creates <its own path>.registered, DllUnregisterServer and
 * CurrentUserUnregister remove it.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)

/* The path of the marker file beside this library, as loaded. */
static int marker_path(char *path, size_t size)
{
    Dl_info info;
    if (!dladdr((void *)marker_path, &info) || !info.dli_fname)
    {
        return 0;
    }
    return snprintf(path, size, "%s.registered", info.dli_fname) < (int)size;
}

int DllRegisterServer(void)
{
    char path[4096];
    FILE *marker;
    if (!marker_path(path, sizeof path) || !(marker = fopen(path, "w")))
    {
        return E_FAIL;
    }
    fclose(marker);
    return S_OK;
}

int DllUnregisterServer(void)
{
    char path[4096];
    if (!marker_path(path, sizeof path))
    {
        return E_FAIL;
    }
    remove(path);
    return S_OK;
}

int CurrentUserUnregister(void)
{
    return DllUnregisterServer();
}
