/* Stand-in for Windows kernel32 as GsaiStart and the host stand-in call it, built as
   libkernel32.so (Mono finds it beside the assembly): module handles are dlopen handles, and
   modules carry their file name as soname. Only the four calls the code makes. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <string.h>
#include "utf16.h"

/* Handle of a module already loaded in the process, or NULL. */
void *GetModuleHandleW(const uint16_t *name)
{
    if (!name) return dlopen(NULL, RTLD_NOW);
    char *n = utf8(name);
    void *h = dlopen(n, RTLD_NOW | RTLD_NOLOAD);
    free(n);
    return h;
}

void *LoadLibraryExW(const uint16_t *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    char *n = utf8(path);
    void *h = dlopen(n, RTLD_NOW | RTLD_GLOBAL);
    free(n);
    return h;
}

void *GetProcAddress(void *module, const char *name)
{
    return module ? dlsym(module, name) : NULL;
}

/* Full path of the module into buf (UTF-16, cut at size); its length, 0 when unknown. */
uint32_t GetModuleFileNameW(void *module, uint16_t *buf, uint32_t size)
{
    struct link_map *lm = NULL;
    if (!module || !size || dlinfo(module, RTLD_DI_LINKMAP, &lm) != 0 || !lm || !lm->l_name) return 0;
    uint32_t i = 0;
    for (const unsigned char *p = (const unsigned char *)lm->l_name; *p && i + 1 < size; p++) {
        uint32_t c = *p;
        if (c >= 0xF0) { c = ((c & 7) << 18) | ((p[1] & 0x3F) << 12) | ((p[2] & 0x3F) << 6) | (p[3] & 0x3F); p += 3; }
        else if (c >= 0xE0) { c = ((c & 0xF) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 2; }
        else if (c >= 0xC0) { c = ((c & 0x1F) << 6) | (p[1] & 0x3F); p += 1; }
        if (c >= 0x10000 && i + 2 < size) { c -= 0x10000; buf[i++] = 0xD800 + (c >> 10); buf[i++] = 0xDC00 + (c & 0x3FF); }
        else buf[i++] = (uint16_t)c;
    }
    buf[i] = 0;
    return i;
}
