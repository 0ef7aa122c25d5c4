/*
 * Stand-in for Windows' shell32.dll, for running the program under Mono on Linux. build.sh
 * compiles it to libshell32.so and maps "shell32.dll" here in the same Mono config as the kernel32
 * stand-in. It exports the two recycle-bin calls the program makes, and does the real work on
 * the user's freedesktop trash, $XDG_DATA_HOME/Trash (by default ~/.local/share/Trash), which
 * stands for the recycle bins of all drives (the program passes no root path):
 * - SHQueryRecycleBinW fills SHQUERYRBINFO with the bytes of the files under Trash/files and the
 *   number of entries there (a trashed folder is one item, as in the recycle bin);
 * - SHEmptyRecycleBinW removes every entry under Trash/files and Trash/info. There is no dialog,
 *   progress window or sound to leave out, so the flags change nothing.
 * Both return S_OK, or the HRESULT of the Win32 error that stopped them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <ftw.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define S_OK 0
#define E_INVALIDARG ((HRESULT)0x80070057)
#define HRESULT_FROM_ERRNO(e) ((HRESULT)(0x80070000u | ((e) == EACCES || (e) == EPERM || (e) == EROFS ? 5u : 31u)))

typedef struct {
    DWORD cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

/* Trash/<sub> of the user (malloc'd), or NULL when no home is known. */
static char *trash_dir(const char *sub)
{
    const char *data = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    if (!home || !*home) {
        struct passwd *pw = getpwuid(getuid());
        home = pw ? pw->pw_dir : NULL;
    }
    char *path = NULL;
    int n = data && data[0] == '/' ? asprintf(&path, "%s/Trash/%s", data, sub)
          : home ? asprintf(&path, "%s/.local/share/Trash/%s", home, sub) : -1;
    return n < 0 ? NULL : path;
}

static __thread int64_t walk_bytes;
static __thread int64_t walk_items;
static __thread int walk_errno;

static int add_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)path;
    if (ftw->level == 0) return 0;
    if (ftw->level == 1) walk_items++;
    if (flag == FTW_F) walk_bytes += st->st_size;
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st;
    (void)flag;
    if (ftw->level > 0 && remove(path) != 0 && errno != ENOENT) walk_errno = errno;
    return 0;
}

/* Walks dir (children before their folder, links not followed); a missing dir is empty. */
static int walk(const char *sub, int (*visit)(const char *, const struct stat *, int, struct FTW *))
{
    char *dir = trash_dir(sub);
    if (!dir) return ENOENT;
    int err = nftw(dir, visit, 16, FTW_PHYS | FTW_DEPTH) != 0 && errno != ENOENT ? errno : 0;
    free(dir);
    return err;
}

__attribute__((visibility("default"))) HRESULT SHQueryRecycleBinW(const WCHAR *pszRootPath, SHQUERYRBINFO *pSHQueryRBInfo)
{
    (void)pszRootPath;
    if (!pSHQueryRBInfo || pSHQueryRBInfo->cbSize != sizeof(SHQUERYRBINFO)) return E_INVALIDARG;
    walk_bytes = 0;
    walk_items = 0;
    int err = walk("files", add_entry);
    if (err) return HRESULT_FROM_ERRNO(err);
    pSHQueryRBInfo->i64Size = walk_bytes;
    pSHQueryRBInfo->i64NumItems = walk_items;
    return S_OK;
}

__attribute__((visibility("default"))) HRESULT SHEmptyRecycleBinW(void *hwnd, const WCHAR *pszRootPath, DWORD dwFlags)
{
    (void)hwnd;
    (void)pszRootPath;
    (void)dwFlags;
    walk_errno = 0;
    int err = walk("files", remove_entry);
    if (!err) err = walk("info", remove_entry);
    if (!err) err = walk_errno;
    return err ? HRESULT_FROM_ERRNO(err) : S_OK;
}
