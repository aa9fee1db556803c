/* Stand-in for the few kernel32.dll functions that Preflight P/Invokes (Windows only). Built as a
   shared library and put in LD_PRELOAD of the mono process, where Mono finds these names.
   Handles are small heap records: a file opened with O_PATH, or a process id. Strings are UTF-16. */
#define _GNU_SOURCE
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef struct { int is_process; int value; } handle_t;
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

/* UTF-16 to UTF-8, surrogate pairs included. */
static void to_utf8(const wchar16 *in, char *out, size_t cap)
{
    size_t n = 0;
    for (; *in && n + 4 < cap; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++in - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 0x3F); out[n++] = 0x80 | ((c >> 6) & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

/* UTF-8 to UTF-16; returns the length in UTF-16 units, without the terminator. */
static size_t to_utf16(const unsigned char *in, wchar16 *out, size_t cap)
{
    size_t n = 0;
    while (*in) {
        uint32_t c = *in++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more ? (0x3F >> more) : 0x7F;
        while (more-- > 0 && *in) c = (c << 6) | (*in++ & 0x3F);
        if (c >= 0x10000) {
            if (out && n + 1 < cap) { out[n] = 0xD800 + ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n < cap) out[n] = (wchar16)c;
            n++;
        }
    }
    return n;
}

static void *new_handle(int is_process, int value)
{
    handle_t *h = malloc(sizeof *h);
    h->is_process = is_process;
    h->value = value;
    return h;
}

/* Copies a path into a UTF-16 buffer of size units; returns its length, or 0 when it does not fit. */
static size_t copy_path(const char *path, wchar16 *buf, size_t size)
{
    size_t len = to_utf16((const unsigned char *)path, NULL, 0);
    if (len + 1 > size) return 0;
    to_utf16((const unsigned char *)path, buf, size);
    buf[len] = 0;
    return len;
}

void *CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security,
                  uint32_t disposition, uint32_t flags, void *template_file)
{
    char path[PATH_MAX * 4];
    to_utf8(name, path, sizeof path);
    int fd = open(path, O_PATH | O_CLOEXEC);
    return fd < 0 ? INVALID_HANDLE_VALUE : new_handle(0, fd);
}

uint32_t GetFinalPathNameByHandleW(void *file, wchar16 *buf, uint32_t size, uint32_t flags)
{
    handle_t *h = file;
    char link[64], path[PATH_MAX];
    if (!h || h == INVALID_HANDLE_VALUE || h->is_process) return 0;
    snprintf(link, sizeof link, "/proc/self/fd/%d", h->value);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return 0;
    path[n] = 0;
    /* Windows convention: the length without terminator, or the size needed when too small. */
    size_t len = to_utf16((const unsigned char *)path, NULL, 0);
    if (len + 1 > size) return (uint32_t)(len + 1);
    return (uint32_t)copy_path(path, buf, size);
}

int CloseHandle(void *handle)
{
    handle_t *h = handle;
    if (!h || h == INVALID_HANDLE_VALUE) return 0;
    if (!h->is_process) close(h->value);
    free(h);
    return 1;
}

void *OpenProcess(uint32_t access, int inherit, int pid)
{
    char dir[64];
    struct stat st;
    snprintf(dir, sizeof dir, "/proc/%d", pid);
    return stat(dir, &st) == 0 ? new_handle(1, pid) : NULL;
}

int QueryFullProcessImageNameW(void *process, int flags, wchar16 *buf, int *size)
{
    handle_t *h = process;
    char link[64], path[PATH_MAX];
    if (!h || !h->is_process || *size <= 0) return 0;
    snprintf(link, sizeof link, "/proc/%d/exe", h->value);
    ssize_t n = readlink(link, path, sizeof path - 1);
    if (n < 0) return 0;
    path[n] = 0;
    size_t len = copy_path(path, buf, (size_t)*size);
    if (len == 0) return 0;
    *size = (int)len;
    return 1;
}
