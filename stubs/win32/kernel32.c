/* Stand-in for the Windows DLL kernel32.dll on Linux: the two functions that SysMon imports,
   answered from /proc/meminfo and the boot clock. Built into sysmon's output as kernel32.dll. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char key[64];
    unsigned long long kb, total = 0, avail = 0, swap = 0, commit = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f) return 0;
    while (fscanf(f, "%63s %llu%*[^\n]", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable:")) avail = kb * 1024;
        else if (!strcmp(key, "SwapTotal:")) swap = kb * 1024;
        else if (!strcmp(key, "Committed_AS:")) commit = kb * 1024;
    }
    fclose(f);
    if (!total) return 0;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = commit < total + swap ? total + swap - commit : 0;
    return 1;
}

uint64_t GetTickCount64(void)
{
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}
