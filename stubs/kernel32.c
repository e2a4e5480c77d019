/*
 * Stand-in for the two kernel32.dll calls that UpdateEngine makes, for running under Mono on Linux.
 * Built as a shared library and given in LD_PRELOAD, where Mono finds DllImport("kernel32.dll").
 * GetFileInformationByHandle fills the engine's FileIdentity layout from fstat of the handle
 * (a POSIX file descriptor under Mono); GetLongPathName hands back an existing path unchanged.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

/* The engine's FileIdentity: attributes, three FILETIMEs, volume, size, links and file index. */
typedef struct {
    uint32_t attributes;
    uint32_t creation[2], access[2], write[2];
    uint32_t volume, size_high, size_low, links, index_high, index_low;
} file_identity;

static void file_time(uint32_t out[2], time_t seconds) {
    /* 100-nanosecond intervals since 1601-01-01. */
    uint64_t ticks = ((uint64_t)seconds + 11644473600ULL) * 10000000ULL;
    out[0] = (uint32_t)ticks;
    out[1] = (uint32_t)(ticks >> 32);
}

int GetFileInformationByHandle(intptr_t handle, file_identity *info) {
    struct stat st;
    if (fstat((int)handle, &st) != 0) return 0;
    info->attributes = S_ISDIR(st.st_mode) ? 0x10 : 0x80;
    file_time(info->creation, st.st_ctime);
    file_time(info->access, st.st_atime);
    file_time(info->write, st.st_mtime);
    info->volume = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_low = (uint32_t)st.st_ino;
    return 1;
}

/* UTF-16 to UTF-8, for stat; the caller frees the result. */
static char *utf8(const uint16_t *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

uint32_t GetLongPathName(const uint16_t *path, uint16_t *output, uint32_t capacity) {
    struct stat st;
    char *name = utf8(path);
    int found = name && stat(name, &st) == 0;
    free(name);
    if (!found) return 0;
    uint32_t length = 0;
    while (path[length]) length++;
    /* As on Windows: the size needed, terminator included, when the buffer is too small. */
    if (length + 1 > capacity) return length + 1;
    for (uint32_t i = 0; i <= length; i++) output[i] = path[i];
    return length;
}
