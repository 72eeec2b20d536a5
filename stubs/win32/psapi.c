/* Stand-in for the Windows DLL psapi.dll on Linux: GetPerformanceInfo's process, thread and handle
   counts, read from /proc. Built into sysmon's output as psapi.dll. */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct {
    int cb;
    size_t CommitTotal, CommitLimit, CommitPeak, PhysicalTotal, PhysicalAvailable, SystemCache;
    size_t KernelTotal, KernelPaged, KernelNonpaged, PageSize;
    int HandleCount, ProcessCount, ThreadCount;
} PERFINFO;

int GetPerformanceInfo(PERFINFO *p, int size)
{
    char path[300], buf[1024];
    struct dirent *e;
    DIR *d = opendir("/proc");
    FILE *f;
    if (!d || size < (int)sizeof(PERFINFO)) { if (d) closedir(d); return 0; }
    p->ProcessCount = p->ThreadCount = p->HandleCount = 0;
    while ((e = readdir(d))) {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        snprintf(path, sizeof path, "/proc/%s/stat", e->d_name);
        if (!(f = fopen(path, "r"))) continue;
        int n = 0;
        /* num_threads is the 18th field after the ")" that closes the command name */
        if (fgets(buf, sizeof buf, f) && strrchr(buf, ')'))
            sscanf(strrchr(buf, ')') + 2, "%*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %*s %d", &n);
        fclose(f);
        p->ProcessCount++;
        p->ThreadCount += n;
    }
    closedir(d);
    if ((f = fopen("/proc/sys/fs/file-nr", "r"))) { if (fscanf(f, "%d", &p->HandleCount) != 1) p->HandleCount = 0; fclose(f); }
    p->cb = sizeof(PERFINFO);
    return 1;
}
