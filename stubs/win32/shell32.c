/* Stand-in for the Windows DLL shell32.dll on Linux: the recycle bin is the freedesktop trash,
   $XDG_DATA_HOME/Trash (default ~/.local/share/Trash). Built into sysmon's output as shell32.dll. */
#define _XOPEN_SOURCE 700
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define E_FAIL 0x80004005
#define E_UNEXPECTED 0x8000FFFF

typedef struct { int cbSize; int64_t i64Size, i64NumItems; } SHQUERYRBINFO;

static int64_t bytes;

static void Trash(char *p, size_t n, const char *sub)
{
    const char *x = getenv("XDG_DATA_HOME");
    if (x && *x) snprintf(p, n, "%s/Trash/%s", x, sub);
    else snprintf(p, n, "%s/.local/share/Trash/%s", getenv("HOME") ? getenv("HOME") : "", sub);
}

static int Add(const char *p, const struct stat *st, int type, struct FTW *f)
{
    if (type == FTW_F || type == FTW_SL) bytes += st->st_size;
    return 0;
}

static int Remove(const char *p, const struct stat *st, int type, struct FTW *f)
{
    return remove(p) ? -1 : 0;
}

/* the number of entries in files/, the trashed items */
static int64_t Items(const char *files)
{
    int64_t n = 0;
    struct dirent *e;
    DIR *d = opendir(files);
    if (!d) return 0;
    while ((e = readdir(d))) if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) n++;
    closedir(d);
    return n;
}

int SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[4096];
    Trash(files, sizeof files, "files");
    bytes = 0;
    nftw(files, Add, 16, FTW_PHYS);
    info->i64Size = bytes;
    info->i64NumItems = Items(files);
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    char files[4096], info[4096];
    Trash(files, sizeof files, "files");
    Trash(info, sizeof info, "info");
    if (!Items(files)) return (int)E_UNEXPECTED;
    if (nftw(files, Remove, 16, FTW_DEPTH | FTW_PHYS)) return (int)E_FAIL;
    nftw(info, Remove, 16, FTW_DEPTH | FTW_PHYS);
    return 0;
}
