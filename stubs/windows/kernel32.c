/*
 * Stand-in for the DLL loader of Windows' kernel32 on Linux, built as libkernel32.so beside
 * CDS.CustomAction.dll: LoadLibraryW, GetProcAddress and FreeLibrary over dlopen, dlsym and
 * dlclose.
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>

#define ERROR_MOD_NOT_FOUND 126

void *LoadLibraryW(const uint16_t *file_name)
{
    size_t length = 0;
    while (file_name[length])
    {
        length++;
    }

    /* UTF-16 to UTF-8, characters of the basic plane only. */
    char *path = malloc(length * 3 + 1), *out = path;
    for (size_t i = 0; i < length; i++)
    {
        uint16_t c = file_name[i];
        if (c < 0x80)
        {
            *out++ = (char)c;
        }
        else if (c < 0x800)
        {
            *out++ = (char)(0xC0 | (c >> 6));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            *out++ = (char)(0xE0 | (c >> 12));
            *out++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *out++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *out = 0;

    void *module = dlopen(path, RTLD_NOW | RTLD_LOCAL);
    free(path);
    if (!module)
    {
        errno = ERROR_MOD_NOT_FOUND;
    }
    return module;
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}
