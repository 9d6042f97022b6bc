/* Stand-in for the Windows host (kernel32.dll and shell32.dll), which is not here: the functions
 * that SyvidorTrash.cs imports, with their signatures, doing the same work on Linux. Paths come
 * and go in Windows' UTF-16 (uint16_t, as Mono marshals CharSet.Unicode); backslashes in them are
 * read as '/'. "The Recycle Bin" is the user's freedesktop trash. Linux builds only: the
 * dllmap in stubs/syvidor-trash.exe.config points Mono at this library. */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <fcntl.h>
#include <iconv.h>
#include <limits.h>
#include <mntent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define INVALID_HANDLE_VALUE ((intptr_t)-1)
#define DRIVE_NO_ROOT_DIR 1
#define DRIVE_FIXED 3
#define DRIVE_REMOTE 4
#define FO_DELETE 3
#define FOF_ALLOWUNDO 0x40
#define E_FAIL ((int32_t)0x80004005)

/* iconv from one encoding to another; the bytes written, or -1 */
static size_t conv(const char *to, const char *from, const void *in, size_t inlen, void *out, size_t cap)
{
    iconv_t cd = iconv_open(to, from);
    char *i = (char *)in, *o = out;
    size_t left = cap, r = iconv(cd, &i, &inlen, &o, &left);
    iconv_close(cd);
    return r == (size_t)-1 ? (size_t)-1 : cap - left;
}

/* UTF-16 to UTF-8, backslashes read as '/'; stops at the first NUL. Returns what follows it. */
static const WCHAR *from_w(const WCHAR *w, char *out, size_t cap)
{
    size_t l = 0;
    while (w[l]) l++;
    size_t n = conv("UTF-8", "UTF-16LE", w, l * sizeof *w, out, cap - 1);
    out[n == (size_t)-1 ? 0 : n] = 0;
    for (char *c = out; *c; c++) if (*c == '\\') *c = '/';
    return w + l + 1;
}

/* UTF-8 to UTF-16 into buf (len WCHARs, room for the NUL included). Returns the WCHARs the
 * string needs without its NUL; writes only when they fit. */
static uint32_t to_w(const char *s, WCHAR *buf, uint32_t len)
{
    WCHAR tmp[PATH_MAX * 2];
    size_t n = conv("UTF-16LE", "UTF-8", s, strlen(s), tmp, sizeof tmp);
    n = n == (size_t)-1 ? 0 : n / sizeof *tmp;
    if (buf && n < len) { memcpy(buf, tmp, n * sizeof *tmp); buf[n] = 0; }
    return (uint32_t)n;
}

/* The mount that holds path (the longest mount point above it): its folder and file-system type. */
static int find_mount(const char *path, char *dir, size_t dcap, char *type, size_t tcap)
{
    FILE *f = setmntent("/proc/self/mounts", "r");
    struct mntent *m;
    size_t best = 0;
    if (!f) return 0;
    while ((m = getmntent(f))) {
        size_t l = strlen(m->mnt_dir);
        int under = strcmp(m->mnt_dir, "/") == 0
            || (strncmp(path, m->mnt_dir, l) == 0 && (path[l] == 0 || path[l] == '/'));
        if (under && l >= best && l < dcap && strlen(m->mnt_type) < tcap) {
            best = l; strcpy(dir, m->mnt_dir); strcpy(type, m->mnt_type);
        }
    }
    endmntent(f);
    return best > 0;
}

/* ---------------- kernel32.dll ---------------- */

intptr_t CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sec,
    uint32_t disp, uint32_t flags, void *tmpl)
{
    char p[PATH_MAX * 4];
    from_w(name, p, sizeof p);
    int fd = open(p, O_PATH); /* metadata only; links are followed, as Windows does */
    return fd < 0 ? INVALID_HANDLE_VALUE : fd;
}

BOOL CloseHandle(intptr_t h)
{
    return close((int)h) == 0;
}

uint32_t GetFinalPathNameByHandleW(intptr_t h, WCHAR *buf, uint32_t len, uint32_t flags)
{
    char link[64], p[PATH_MAX], w[PATH_MAX + 8] = "\\\\?\\";
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)h);
    ssize_t n = readlink(link, p, sizeof p - 1);
    if (n <= 0) return 0;
    p[n] = 0;
    for (char *c = p; *c; c++) if (*c == '/') *c = '\\';
    strcat(w, p);
    uint32_t need = to_w(w, buf, len);
    return need < len ? need : need + 1;
}

BOOL GetVolumePathNameW(const WCHAR *path, WCHAR *buf, uint32_t len)
{
    char p[PATH_MAX * 4], real[PATH_MAX], dir[PATH_MAX], type[64];
    from_w(path, p, sizeof p);
    if (!realpath(p, real) || !find_mount(real, dir, sizeof dir - 1, type, sizeof type)) return 0;
    if (strcmp(dir, "/") != 0) strcat(dir, "/");
    return to_w(dir, buf, len) < len;
}

uint32_t GetDriveTypeW(const WCHAR *root)
{
    char p[PATH_MAX * 4], dir[PATH_MAX], type[64];
    from_w(root, p, sizeof p);
    size_t l = strlen(p);
    while (l > 1 && p[l - 1] == '/') p[--l] = 0;
    if (!find_mount(p, dir, sizeof dir, type, sizeof type) || strcmp(dir, p) != 0)
        return DRIVE_NO_ROOT_DIR;
    if (strncmp(type, "nfs", 3) == 0 || strcmp(type, "cifs") == 0 || strncmp(type, "smb", 3) == 0
        || strcmp(type, "ceph") == 0 || strcmp(type, "fuse.sshfs") == 0)
        return DRIVE_REMOTE;
    return DRIVE_FIXED;
}

BOOL GetVolumeNameForVolumeMountPointW(const WCHAR *mount, WCHAR *buf, uint32_t len)
{
    char p[PATH_MAX * 4], name[64];
    struct statvfs vfs;
    from_w(mount, p, sizeof p);
    if (statvfs(p, &vfs) != 0) return 0;
    unsigned long long id = vfs.f_fsid;
    snprintf(name, sizeof name, "\\\\?\\Volume{%08llX-%04llX-%04llX-0000-000000000000}\\",
        id >> 32 & 0xFFFFFFFF, id >> 16 & 0xFFFF, id & 0xFFFF);
    return to_w(name, buf, len) < len;
}

/* ---------------- shell32.dll ---------------- */

int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, WCHAR **path)
{
    static const GUID downloads = { 0x374DE290, 0x123F, 0x4565, { 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B } };
    char p[PATH_MAX];
    const char *xdg = getenv("XDG_DOWNLOAD_DIR"), *home = getenv("HOME");
    *path = NULL;
    if (memcmp(id, &downloads, sizeof downloads) != 0) return E_FAIL;
    if (xdg && *xdg) snprintf(p, sizeof p, "%s", xdg);
    else if (home && *home) snprintf(p, sizeof p, "%s/Downloads", home);
    else return E_FAIL;
    uint32_t n = to_w(p, NULL, 0);
    *path = malloc((n + 1) * sizeof(WCHAR)); /* Marshal.FreeCoTaskMem frees it */
    to_w(p, *path, n + 1);
    return 0;
}

#if UINTPTR_MAX == 0xFFFFFFFFu
#pragma pack(push, 1) /* the 32-bit struct is packed, the 64-bit one naturally aligned */
#endif
typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const WCHAR *pFrom, *pTo;
    uint16_t fFlags;
    BOOL fAnyOperationsAborted;
    void *hNameMappings;
    const WCHAR *lpszProgressTitle;
} SHFILEOPSTRUCTW;
#if UINTPTR_MAX == 0xFFFFFFFFu
#pragma pack(pop)
#endif

/* mkdir -p; 0 or an errno code */
static int make_dirs(char *p)
{
    char *s = strrchr(p, '/');
    if (s && s != p) { *s = 0; make_dirs(p); *s = '/'; }
    return mkdir(p, 0700) == 0 || errno == EEXIST ? 0 : errno;
}

/* Moves one file into the trash: files/NAME plus info/NAME.trashinfo. 0, or an errno code. */
static int trash_one(const char *path)
{
    char real[PATH_MAX], top[PATH_MAX], files[PATH_MAX + 8], info[PATH_MAX + 8];
    char dst[PATH_MAX * 2], ti[PATH_MAX * 2], when[32];
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int fd = -1, rc;
    if (!realpath(path, real)) return errno;
    if (data && *data) snprintf(top, sizeof top, "%s/Trash", data);
    else if (home && *home) snprintf(top, sizeof top, "%s/.local/share/Trash", home);
    else return ENOENT;
    snprintf(files, sizeof files, "%s/files", top);
    snprintf(info, sizeof info, "%s/info", top);
    if ((rc = make_dirs(files)) != 0 || (rc = make_dirs(info)) != 0) return rc;
    const char *name = strrchr(real, '/') + 1;
    /* NAME, else NAME.2, NAME.3 ...: the info file, made first and exclusively, claims it */
    for (int i = 1; fd < 0; i++) {
        if (i == 1) snprintf(dst, sizeof dst, "%s/%s", files, name);
        else snprintf(dst, sizeof dst, "%s/%s.%d", files, name, i);
        snprintf(ti, sizeof ti, "%s/%s.trashinfo", info, dst + strlen(files) + 1);
        if (access(dst, F_OK) == 0) continue;
        fd = open(ti, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd < 0 && errno != EEXIST) return errno;
    }
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    dprintf(fd, "[Trash Info]\nPath=");
    for (const unsigned char *c = (const unsigned char *)real; *c; c++)
        dprintf(fd, *c < 0x80 && (isalnum(*c) || strchr("/-_.~", *c)) ? "%c" : "%%%02X", *c);
    dprintf(fd, "\nDeletionDate=%s\n", when);
    close(fd);
    if (rename(real, dst) != 0) { rc = errno; unlink(ti); return rc; }
    return 0;
}

/* Only FO_DELETE with FOF_ALLOWUNDO, the move to the bin; nothing is ever deleted for good. */
int32_t SHFileOperationW(SHFILEOPSTRUCTW *op)
{
    char p[PATH_MAX * 4];
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE || !(op->fFlags & FOF_ALLOWUNDO) || !op->pFrom) return EINVAL;
    for (const WCHAR *w = op->pFrom; *w; ) {
        w = from_w(w, p, sizeof p);
        int rc = trash_one(p);
        if (rc != 0) return rc;
    }
    return 0;
}
