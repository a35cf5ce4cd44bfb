/*
 * Stand-in for the Windows DLL loader: the three kernel32 imports that Driver uses
 * (LoadLibraryEx, GetProcAddress, FreeLibrary), written over dlopen/dlsym/dlclose so that Mono can
 * load a J2534 driver here. Mono's dllmap (see install) sends only these three imports to this
 * library. A registered driver is a Windows DLL path; the shared library built for this machine
 * sits beside it under the same name with ".so" in place of ".dll".
 */
#include <dlfcn.h>
#include <errno.h>
#include <stdint.h>
#include <string.h>

/* The path arrives as UTF-16 (CharSet.Unicode); backslashes become slashes. */
void *LoadLibraryEx(const uint16_t *path, void *reserved, unsigned int flags) {
    char name[4096];
    size_t n = 0;
    (void)reserved; (void)flags;
    for (; path && *path && n + 4 < sizeof name; path++) {
        uint16_t c = *path;
        if (c == '\\') name[n++] = '/';
        else if (c < 0x80) name[n++] = (char)c;
        else if (c < 0x800) { name[n++] = (char)(0xC0 | c >> 6); name[n++] = (char)(0x80 | (c & 0x3F)); }
        else { name[n++] = (char)(0xE0 | c >> 12); name[n++] = (char)(0x80 | (c >> 6 & 0x3F)); name[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    name[n] = 0;
    if (n > 4 && strcasecmp(name + n - 4, ".dll") == 0) strcpy(name + n - 4, ".so");
    void *library = dlopen(name, RTLD_NOW | RTLD_LOCAL);
    if (!library) errno = 126; /* ERROR_MOD_NOT_FOUND */
    return library;
}

void *GetProcAddress(void *library, const char *name) {
    return library ? dlsym(library, name) : NULL;
}

int FreeLibrary(void *library) {
    return library && dlclose(library) == 0;
}
