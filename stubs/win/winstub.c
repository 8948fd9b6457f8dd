/* STAND-IN for the Windows calls SolneNix makes (these machines have no Windows). Built by
 * stubs/env.sh into libshell32.so, which Mono finds for shell32.dll on LD_LIBRARY_PATH and, loaded
 * with LD_PRELOAD, for kernel32.dll (Mono maps kernel32 to the runtime itself).
 *   GetLogicalDrives / QueryDosDeviceW: C: and the letters that subst.exe (beside this file) keeps as
 *     links in $WINSTUB_SUBST.
 *   SHFileOperationW (FO_DELETE): moves each path into the freedesktop trash.
 *   SHChangeNotify: nothing to refresh here. */
#include <errno.h>
#include <iconv.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t wchar16;

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const wchar16 *pFrom;
    const wchar16 *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted;
    void *hNameMappings;
    const wchar16 *lpszProgressTitle;
} SHFILEOPSTRUCTW;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s[n]) n++; return n; }

/* Converts between UTF-16LE and UTF-8; returns the bytes written, or -1. */
static long conv(const char *to, const char *from, const void *in, size_t inlen, char *out, size_t outlen)
{
    iconv_t cd = iconv_open(to, from);
    char *i = (char *)in, *o = out;
    size_t left = outlen;
    if (cd == (iconv_t)-1) return -1;
    size_t r = iconv(cd, &i, &inlen, &o, &left);
    iconv_close(cd);
    return r == (size_t)-1 ? -1 : (long)(outlen - left);
}

static const char *subst_dir(void)
{
    static char dir[PATH_MAX];
    const char *d = getenv("WINSTUB_SUBST");
    if (d) return d;
    snprintf(dir, sizeof dir, "%s/.winstub/subst", getenv("HOME") ? getenv("HOME") : "/tmp");
    return dir;
}

/* The folder mapped to a letter, or 0 when the letter isn't mapped. */
static int target(char letter, char *out, size_t size)
{
    char link[PATH_MAX];
    snprintf(link, sizeof link, "%s/%c", subst_dir(), letter);
    ssize_t n = readlink(link, out, size - 1);
    if (n <= 0) return 0;
    out[n] = 0;
    return 1;
}

uint32_t GetLogicalDrives(void)
{
    char path[PATH_MAX];
    uint32_t mask = 1u << 2;
    for (char c = 'A'; c <= 'Z'; c++)
        if (target(c, path, sizeof path)) mask |= 1u << (c - 'A');
    return mask;
}

uint32_t QueryDosDeviceW(const wchar16 *name, wchar16 *buf, uint32_t max)
{
    char path[PATH_MAX], dos[PATH_MAX + 8];
    if (!name || wlen(name) != 2 || name[1] != ':' || name[0] > 127) return 0;
    char letter = (char)name[0] & ~0x20;
    if (!target(letter, path, sizeof path)) return 0;
    snprintf(dos, sizeof dos, "\\??\\%s", path);
    long n = conv("UTF-16LE", "UTF-8", dos, strlen(dos), (char *)buf, (max - 2) * 2);
    if (n < 0) return 0;
    buf[n / 2] = 0;
    buf[n / 2 + 1] = 0;
    return (uint32_t)(n / 2 + 2);
}

static void mkdirs(char *path)
{
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0700); *p = '/'; }
    mkdir(path, 0700);
}

/* Moves one path into ~/.local/share/Trash, with its .trashinfo; 0 on success. */
static int trash(const char *path)
{
    char dir[PATH_MAX], dest[PATH_MAX], info[PATH_MAX], base[NAME_MAX + 1], stamp[32];
    const char *slash = strrchr(path, '/');
    snprintf(base, sizeof base, "%s", slash ? slash + 1 : path);
    snprintf(dir, sizeof dir, "%s/.local/share/Trash", getenv("HOME") ? getenv("HOME") : "/tmp");
    snprintf(dest, sizeof dest, "%s/files", dir);
    mkdirs(dest);
    snprintf(info, sizeof info, "%s/info", dir);
    mkdirs(info);
    struct stat st;
    for (int i = 1; ; i++) {
        if (i == 1) snprintf(dest, sizeof dest, "%s/files/%s", dir, base);
        else snprintf(dest, sizeof dest, "%s/files/%s.%d", dir, base, i);
        if (lstat(dest, &st) != 0) break;
    }
    if (rename(path, dest) != 0) return errno == ENOENT ? 0x2 : 0x78;
    snprintf(info, sizeof info, "%s/info/%s.trashinfo", dir, strrchr(dest, '/') + 1);
    time_t now = time(NULL);
    strftime(stamp, sizeof stamp, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    FILE *f = fopen(info, "w");
    if (f) { fprintf(f, "[Trash Info]\nPath=%s\nDeletionDate=%s\n", path, stamp); fclose(f); }
    return 0;
}

int SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    char path[PATH_MAX * 3];
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != 3) return 0x78; /* only FO_DELETE is served */
    for (const wchar16 *p = op->pFrom; p && *p; p += wlen(p) + 1) {
        long n = conv("UTF-8", "UTF-16LE", p, wlen(p) * 2, path, sizeof path - 1);
        if (n < 0) return 0x7C;
        path[n] = 0;
        int r = trash(path);
        if (r) return r;
    }
    return 0;
}

void SHChangeNotify(int event, unsigned flags, void *item1, void *item2)
{
    (void)event; (void)flags; (void)item1; (void)item2;
}
