/*
 * Stand-in for the Win32 calls that Native declares (kernel32, user32, psapi), for running the
 * scanner under Mono off Windows. The build compiles it into libkernel32.so and copies it as
 * libuser32.so and libpsapi.so beside the exe, where Mono finds them.
 *
 * Process memory is real, read over /proc: OpenProcess opens /proc/PID/mem, VirtualQueryEx reads
 * the regions of /proc/PID/maps (r/w/x give the PAGE_* protection, an anonymous private mapping
 * is MEM_PRIVATE, a file mapping MEM_IMAGE or MEM_MAPPED, a gap MEM_FREE), ReadProcessMemory
 * reads /proc/PID/mem. The rest comes from the stand-in machine folder, the working folder:
 *   windows.txt    one top-level window a line: PID<TAB>title
 *   drivers.txt    one loaded kernel module a line: its path, e.g. \SystemRoot\System32\drivers\x.sys
 *   firmware.txt   UEFI or BIOS
 *   dosdevices.txt one drive a line: C: \Device\HarddiskVolume3
 * GetTickCount64 is the time since boot.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;

typedef struct {
    void *BaseAddress, *AllocationBase;
    uint32_t AllocationProtect;
    size_t RegionSize;
    uint32_t State, Protect, Type;
} MEMORY_BASIC_INFORMATION;

typedef struct { int pid, fd; } PROC;

/* ---- text helpers ---- */

static size_t utf8_to_wide(const char *s, WCHAR *out, size_t max)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p && n + 1 < max) {
        uint32_t c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        out[n++] = (WCHAR)c;
    }
    if (max) out[n] = 0;
    return n;
}

static void wide_to_ascii(const WCHAR *w, char *out, size_t max)
{
    size_t n = 0;
    while (w[n] && n + 1 < max) { out[n] = (char)w[n]; n++; }
    out[n] = 0;
}

/* Reads the lines of a file of the machine folder; returns the count, 0 when it is missing. */
static int read_lines(const char *file, char ***lines)
{
    FILE *f = fopen(file, "r");
    *lines = NULL;
    if (!f) return 0;
    int n = 0, cap = 0;
    char buf[4096];
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        if (!buf[0]) continue;
        if (n == cap) *lines = realloc(*lines, (cap = cap ? cap * 2 : 16) * sizeof(char *));
        (*lines)[n++] = strdup(buf);
    }
    fclose(f);
    return n;
}

static void free_lines(char **lines, int n)
{
    for (int i = 0; i < n; i++) free(lines[i]);
    free(lines);
}

/* ---- kernel32: process memory ---- */

void *OpenProcess(uint32_t access, BOOL inherit, int pid)
{
    char path[64];
    (void)access; (void)inherit;
    snprintf(path, sizeof path, "/proc/%d/mem", pid);
    int fd = open(path, O_RDONLY);
    if (fd < 0) return NULL; /* errno is the last error */
    PROC *p = malloc(sizeof *p);
    p->pid = pid; p->fd = fd;
    return p;
}

BOOL CloseHandle(void *h)
{
    if (!h) return 0;
    close(((PROC *)h)->fd);
    free(h);
    return 1;
}

size_t VirtualQueryEx(void *h, void *addr, MEMORY_BASIC_INFORMATION *mi, size_t len)
{
    char path[64], line[4096], perms[8];
    unsigned long long lo, hi, off, inode, a = (unsigned long long)(uintptr_t)addr;
    unsigned dmaj, dmin;
    if (!h || len < sizeof *mi) return 0;
    snprintf(path, sizeof path, "/proc/%d/maps", ((PROC *)h)->pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t result = 0;
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%llx-%llx %7s %llx %x:%x %llu", &lo, &hi, perms, &off, &dmaj, &dmin, &inode) != 7) continue;
        if (hi <= a) continue;
        memset(mi, 0, sizeof *mi);
        if (a < lo) { /* a gap before the next region */
            mi->BaseAddress = mi->AllocationBase = (void *)(uintptr_t)a;
            mi->RegionSize = lo - a;
            mi->State = 0x10000; /* MEM_FREE */
            mi->Protect = 0x01;  /* PAGE_NOACCESS */
        } else {
            int r = perms[0] == 'r', w = perms[1] == 'w', x = perms[2] == 'x';
            uint32_t prot = x ? (w ? 0x40 : r ? 0x20 : 0x10) : (w ? 0x04 : r ? 0x02 : 0x01);
            mi->BaseAddress = mi->AllocationBase = (void *)(uintptr_t)lo;
            mi->RegionSize = hi - lo;
            mi->State = 0x1000; /* MEM_COMMIT */
            mi->Protect = mi->AllocationProtect = prot;
            mi->Type = inode == 0 && perms[3] == 'p' ? 0x20000 /* MEM_PRIVATE */
                     : inode != 0 && x ? 0x1000000 /* MEM_IMAGE */ : 0x40000 /* MEM_MAPPED */;
        }
        result = sizeof *mi;
        break;
    }
    fclose(f);
    return result;
}

BOOL ReadProcessMemory(void *h, void *addr, void *buf, size_t size, size_t *read)
{
    if (read) *read = 0;
    if (!h) return 0;
    ssize_t n = pread(((PROC *)h)->fd, buf, size, (off_t)(uintptr_t)addr);
    if (n < 0) return 0;
    if (read) *read = (size_t)n;
    return (size_t)n == size; /* a partial read fails, as ERROR_PARTIAL_COPY does */
}

BOOL GetFirmwareType(uint32_t *type)
{
    char **l;
    int n = read_lines("firmware.txt", &l);
    *type = 0; /* FirmwareTypeUnknown */
    if (n > 0) *type = strncasecmp(l[0], "UEFI", 4) == 0 ? 2 : strncasecmp(l[0], "BIOS", 4) == 0 ? 1 : 0;
    free_lines(l, n);
    return *type != 0;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

uint32_t QueryDosDeviceW(const WCHAR *device, WCHAR *target, uint32_t max)
{
    char dev[64], **l;
    uint32_t result = 0;
    wide_to_ascii(device, dev, sizeof dev);
    int n = read_lines("dosdevices.txt", &l);
    for (int i = 0; i < n && !result; i++) {
        char *sp = strchr(l[i], ' ');
        if (!sp || (size_t)(sp - l[i]) != strlen(dev) || strncasecmp(l[i], dev, strlen(dev)) != 0) continue;
        if (max < 2) { errno = 122; break; } /* ERROR_INSUFFICIENT_BUFFER */
        size_t len = utf8_to_wide(sp + 1, target, max - 1);
        target[len + 1] = 0; /* the list ends with a second NUL */
        result = (uint32_t)len + 2;
    }
    free_lines(l, n);
    if (!result && errno != 122) errno = 2; /* ERROR_FILE_NOT_FOUND */
    return result;
}

/* ---- user32: top-level windows ---- */

static char **windows;
static int window_count;

typedef BOOL (*WNDENUMPROC)(void *hwnd, void *lparam);

BOOL EnumWindows(WNDENUMPROC cb, void *lparam)
{
    free_lines(windows, window_count);
    window_count = read_lines("windows.txt", &windows);
    for (int i = 0; i < window_count; i++)
        if (!cb((void *)(uintptr_t)(i + 1), lparam)) break;
    return 1;
}

static const char *window(void *hwnd, int *pid)
{
    int i = (int)(uintptr_t)hwnd - 1;
    if (i < 0 || i >= window_count) return NULL;
    char *tab = strchr(windows[i], '\t');
    if (pid) *pid = atoi(windows[i]);
    return tab ? tab + 1 : "";
}

int GetWindowTextW(void *hwnd, WCHAR *text, int max)
{
    const char *t = window(hwnd, NULL);
    if (!t || max <= 0) return 0;
    return (int)utf8_to_wide(t, text, (size_t)max);
}

uint32_t GetWindowThreadProcessId(void *hwnd, int *pid)
{
    int p = 0;
    if (!window(hwnd, &p)) return 0;
    if (pid) *pid = p;
    return (uint32_t)p;
}

/* ---- psapi: loaded kernel modules ---- */

#define DRIVER_BASE 0xFFFFF80000000000ULL

static char **drivers;
static int driver_count;

BOOL EnumDeviceDrivers(void **bases, uint32_t cb, uint32_t *needed)
{
    free_lines(drivers, driver_count);
    driver_count = read_lines("drivers.txt", &drivers);
    *needed = (uint32_t)(driver_count * sizeof(void *));
    for (int i = 0; i < driver_count && (uint32_t)((i + 1) * sizeof(void *)) <= cb; i++)
        bases[i] = (void *)(uintptr_t)(DRIVER_BASE + (uint64_t)(i + 1) * 0x100000);
    return 1;
}

/* Names the modules of the last EnumDeviceDrivers, as their bases stand for them. */
uint32_t GetDeviceDriverFileNameW(void *base, WCHAR *name, uint32_t size)
{
    uint64_t i = ((uint64_t)(uintptr_t)base - DRIVER_BASE) / 0x100000;
    if (i < 1 || i > (uint64_t)driver_count || size == 0) return 0;
    return (uint32_t)utf8_to_wide(drivers[i - 1], name, size);
}
