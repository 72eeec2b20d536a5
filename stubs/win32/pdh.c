/* Stand-in for the Windows DLL pdh.dll on Linux: a query samples /proc/stat and /proc/diskstats on
   each PdhCollectQueryData, and its counters are worked out from the last two samples. Only the
   processor and physical-disk counters below are known; any other is refused when added, as
   Windows refuses an unknown counter. Built into sysmon's output as pdh.dll. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>

#define PDH_MORE_DATA 0x800007D2
#define PDH_CSTATUS_NO_COUNTER 0xC0000BB9
#define PDH_INVALID_HANDLE 0xC0000BBC
#define PDH_INVALID_DATA 0xC0000BC6
#define MAXCPU 1024

enum { CPU, DISK_READ, DISK_WRITE, DISK_IDLE };
static const struct { const char *path; int kind, all; } Known[] = {
    { "\\Processor Information(_Total)\\% Processor Utility", CPU, 0 },
    { "\\Processor Information(_Total)\\% Processor Time", CPU, 0 },
    { "\\Processor Information(*)\\% Processor Utility", CPU, 1 },
    { "\\Processor Information(*)\\% Processor Time", CPU, 1 },
    { "\\PhysicalDisk(_Total)\\Disk Read Bytes/sec", DISK_READ, 0 },
    { "\\PhysicalDisk(_Total)\\Disk Write Bytes/sec", DISK_WRITE, 0 },
    { "\\PhysicalDisk(_Total)\\% Idle Time", DISK_IDLE, 0 },
};

/* cpu[0] is the whole machine, cpu[1..ncpu] one each, numbered id[] */
typedef struct {
    double t;
    int ncpu, id[MAXCPU + 1], disks;
    unsigned long long busy[MAXCPU + 1], total[MAXCPU + 1], rd, wr, io;
} Sample;
typedef struct { Sample s[2]; int samples; } Query;
typedef struct { Query *q; int kind, all; } Counter;
typedef struct { uint32_t CStatus; double v; } FmtValue;
typedef struct { uint16_t *name; FmtValue value; } FmtItem;

int PdhOpenQuery(const uint16_t *src, uintptr_t user, Query **q)
{
    *q = calloc(1, sizeof(Query));
    return 0;
}

int PdhAddEnglishCounter(Query *q, const uint16_t *path, uintptr_t user, Counter **c)
{
    char p[256];
    size_t i, n = 0;
    if (!q) return PDH_INVALID_HANDLE;
    while (path[n] && n < sizeof p - 1) { p[n] = path[n] < 128 ? (char)path[n] : '?'; n++; }
    p[n] = 0;
    for (i = 0; i < sizeof Known / sizeof Known[0]; i++)
        if (!strcasecmp(p, Known[i].path)) {
            *c = malloc(sizeof(Counter));
            (*c)->q = q; (*c)->kind = Known[i].kind; (*c)->all = Known[i].all;
            return 0;
        }
    return PDH_CSTATUS_NO_COUNTER;
}

int PdhCollectQueryData(Query *q)
{
    char name[64], line[512];
    unsigned long long v[8], rd, wr, io;
    struct timespec ts;
    Sample *s;
    FILE *f;
    if (!q) return PDH_INVALID_HANDLE;
    if (q->samples == 2) q->s[0] = q->s[1];
    s = &q->s[q->samples ? 1 : 0];
    memset(s, 0, sizeof *s);
    clock_gettime(CLOCK_MONOTONIC, &ts);
    s->t = ts.tv_sec + ts.tv_nsec / 1e9;
    if ((f = fopen("/proc/stat", "r"))) {
        while (fgets(line, sizeof line, f)) {
            int k = 0;
            if (strncmp(line, "cpu", 3) || sscanf(line, "%63s %llu %llu %llu %llu %llu %llu %llu %llu",
                    name, &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]) != 9) continue;
            if (name[3]) { if (s->ncpu == MAXCPU) continue; k = ++s->ncpu; s->id[k] = atoi(name + 3); }
            /* user nice system idle iowait irq softirq steal */
            s->busy[k] = v[0] + v[1] + v[2] + v[5] + v[6] + v[7];
            s->total[k] = s->busy[k] + v[3] + v[4];
        }
        fclose(f);
    }
    if ((f = fopen("/proc/diskstats", "r"))) {
        /* whole disks only: the ones with a device behind them in /sys/block */
        while (fgets(line, sizeof line, f))
            if (sscanf(line, "%*u %*u %63s %*u %*u %llu %*u %*u %*u %llu %*u %*u %llu", name, &rd, &wr, &io) == 4) {
                char dev[128];
                snprintf(dev, sizeof dev, "/sys/block/%s/device", name);
                if (access(dev, F_OK)) continue;
                s->rd += rd; s->wr += wr; s->io += io; s->disks++;
            }
        fclose(f);
    }
    if (q->samples < 2) q->samples++;
    return 0;
}

static double Value(Counter *c, int k)
{
    Sample *a = &c->q->s[0], *b = &c->q->s[1];
    double dt = b->t - a->t, idle;
    int j = 0;
    switch (c->kind) {
    case DISK_READ: return (b->rd - a->rd) * 512.0 / dt;
    case DISK_WRITE: return (b->wr - a->wr) * 512.0 / dt;
    case DISK_IDLE:
        idle = 100 - (b->io - a->io) / (dt * 10 * (b->disks ? b->disks : 1));
        return idle < 0 ? 0 : idle;
    }
    /* the same cpu in the older sample, found by its number */
    if (k) for (j = a->ncpu; j > 0 && a->id[j] != b->id[k]; j--);
    if ((k && !j) || b->total[k] <= a->total[j]) return 0;
    return 100.0 * (b->busy[k] - a->busy[j]) / (b->total[k] - a->total[j]);
}

int PdhGetFormattedCounterValue(Counter *c, uint32_t fmt, uint32_t *type, FmtValue *v)
{
    if (!c) return PDH_INVALID_HANDLE;
    if (type) *type = 0;
    if (c->q->samples < 2) { v->CStatus = PDH_INVALID_DATA; return PDH_INVALID_DATA; }
    v->CStatus = 0;
    v->v = Value(c, 0);
    return 0;
}

/* Rows "0,N" for each cpu, then "0,_Total" and "_Total". The first call learns the size; the
   second gets the rows with their UTF-16 names stored behind them in the same buffer. */
int PdhGetFormattedCounterArray(Counter *c, uint32_t fmt, uint32_t *size, uint32_t *count, FmtItem *buf)
{
    char names[MAXCPU + 2][16];
    uint32_t i, rows, need;
    Sample *b;
    uint16_t *str;
    if (!c || !c->all) return PDH_INVALID_HANDLE;
    if (c->q->samples < 2) return PDH_INVALID_DATA;
    b = &c->q->s[1];
    rows = b->ncpu + 2;
    need = rows * sizeof(FmtItem);
    for (i = 0; i < rows; i++) {
        if (i < (uint32_t)b->ncpu) snprintf(names[i], 16, "0,%d", b->id[i + 1]);
        else strcpy(names[i], i == rows - 2 ? "0,_Total" : "_Total");
        need += (strlen(names[i]) + 1) * 2;
    }
    *count = rows;
    if (!buf || *size < need) { *size = need; return PDH_MORE_DATA; }
    str = (uint16_t *)(buf + rows);
    for (i = 0; i < rows; i++) {
        char *n = names[i];
        buf[i].name = str;
        buf[i].value.CStatus = 0;
        buf[i].value.v = Value(c, i < (uint32_t)b->ncpu ? (int)i + 1 : 0);
        do *str++ = *n; while (*n++);
    }
    *size = need;
    return 0;
}
