/*
 * Stand-in for the three kernel32.dll calls of Scanner.cs (OpenProcess,
 * QueryFullProcessImageName, CloseHandle), for Mono off Windows.
 * A "handle" is the process id; the image path is read from /proc/PID/exe
 * and handed back as UTF-16, its size counted in characters as on Windows.
 * Built by src/MiriTec.csproj into libkernel32.so, mapped in by src/App.config.
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <unistd.h>

void *OpenProcess(uint32_t rights, int inherit, int pid)
{
    char proc[32];
    (void)rights; (void)inherit;
    snprintf(proc, sizeof proc, "/proc/%d", pid);
    if (pid <= 0 || access(proc, F_OK) != 0)
        return NULL;
    return (void *)(intptr_t)pid;
}

int QueryFullProcessImageName(void *h, int flags, uint16_t *out, int *size)
{
    char link[32], path[4096];
    int n = 0;
    ssize_t len;
    (void)flags;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)h);
    len = readlink(link, path, sizeof path - 1);
    if (len < 0)
        return 0;
    for (ssize_t i = 0; i < len; )   /* UTF-8 to UTF-16 */
    {
        unsigned char c = (unsigned char)path[i];
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        uint32_t cp = extra ? c & (0x3F >> extra) : c;
        for (i++; extra-- > 0 && i < len; i++)
            cp = (cp << 6) | ((unsigned char)path[i] & 0x3F);
        if (n + (cp > 0xFFFF ? 2 : 1) >= *size)
        {
            errno = 122;   /* ERROR_INSUFFICIENT_BUFFER */
            return 0;
        }
        if (cp > 0xFFFF)
        {
            cp -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (cp >> 10));
            cp = 0xDC00 | (cp & 0x3FF);
        }
        out[n++] = (uint16_t)cp;
    }
    out[n] = 0;
    *size = n;
    return 1;
}

int CloseHandle(void *h)
{
    (void)h;
    return 1;
}
