/*
 * Stand-in for the two Windows kernel32 calls KefPrfService makes, built as libkernel32.so and
 * mapped by the dllmap in TallaNor.exe.config: LoadLibraryEx (the path arrives as UTF-16) on
 * dlopen, GetProcAddress on dlsym. The flags have no Linux meaning and are ignored.
 */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

void *LoadLibraryEx(const uint16_t *path, void *reserved, uint32_t flags)
{
    (void)reserved; (void)flags;
    size_t length = 0;
    while (path && path[length]) length++;
    unsigned char *utf8 = malloc(length * 3 + 1), *out = utf8;
    if (!utf8) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = path[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < length && path[i + 1] >= 0xdc00 && path[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (path[++i] - 0xdc00);
        if (c < 0x80) *out++ = (unsigned char)c;
        else if (c < 0x800) { *out++ = 0xc0 | c >> 6; *out++ = 0x80 | (c & 0x3f); }
        else if (c < 0x10000) { *out++ = 0xe0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3f); *out++ = 0x80 | (c & 0x3f); }
        else { *out++ = 0xf0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3f); *out++ = 0x80 | (c >> 6 & 0x3f); *out++ = 0x80 | (c & 0x3f); }
    }
    *out = 0;
    void *module = dlopen((char *)utf8, RTLD_NOW | RTLD_LOCAL);
    free(utf8);
    return module;
}

void *GetProcAddress(void *module, const char *name) { return module ? dlsym(module, name) : NULL; }
