/*
 * Stand-in for Windows' kernel32.dll, for running the program under Mono on Linux. build.sh
 * compiles it to libkernel32.so and writes a Mono config whose dllmap sends "kernel32.dll" here.
 * It exports only the kernel32 functions that the program's DllImports name (SafePathGuard and
 * NativeMethods), each with its Win32 signature: UTF-16 strings, pointer-sized HANDLEs (a file
 * descriptor), 4-byte BOOL. Each does the real work with Linux calls: lstat for attributes and
 * symbolic links (reported as reparse points), open and /proc/self/fd for handles and final
 * paths, unlinkat for the delete disposition, /proc/meminfo, /proc/stat, /proc/<pid> and the
 * boot-time clock. A share mode of 0 takes an exclusive flock, any other a shared one, so two
 * opens through this library conflict the way Windows share modes do.
 *
 * Paths: a leading \\?\ is dropped; any other backslash is kept as part of a name, as Mono's own
 * file calls keep it, so both reach the same file. UNC and \\.\ device paths are not found.
 * Mono's DllImport with SetLastError=true stores errno after the call, so each failure leaves the
 * Win32 error code in errno for Marshal.GetLastWin32Error.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint64_t ULONGLONG;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define EXPORT __attribute__((visibility("default")))
#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define INVALID_FILE_ATTRIBUTES 0xFFFFFFFFu

#define ERROR_SUCCESS 0
#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_GEN_FAILURE 31
#define ERROR_SHARING_VIOLATION 32
#define ERROR_NOT_SUPPORTED 50
#define ERROR_BAD_NETPATH 53
#define ERROR_FILE_EXISTS 80
#define ERROR_INVALID_PARAMETER 87
#define ERROR_DISK_FULL 112
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_NAME 123
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_BUSY 170
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_CANT_RESOLVE_FILENAME 1921

#define FILE_ATTRIBUTE_READONLY 0x1u
#define FILE_ATTRIBUTE_HIDDEN 0x2u
#define FILE_ATTRIBUTE_DIRECTORY 0x10u
#define FILE_ATTRIBUTE_NORMAL 0x80u
#define FILE_ATTRIBUTE_REPARSE_POINT 0x400u
#define IO_REPARSE_TAG_SYMLINK 0xA000000Cu

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u
#define GENERIC_ALL 0x10000000u
#define FILE_READ_DATA 0x1u
#define FILE_WRITE_DATA 0x2u
#define FILE_APPEND_DATA 0x4u
#define CREATE_NEW 1
#define CREATE_ALWAYS 2
#define OPEN_EXISTING 3
#define OPEN_ALWAYS 4
#define TRUNCATE_EXISTING 5
#define FILE_FLAG_BACKUP_SEMANTICS 0x02000000u
#define FILE_FLAG_OPEN_REPARSE_POINT 0x00200000u
#define VOLUME_NAME_NONE 0x4u
#define VOLUME_NAME_MASK 0x7u
#define FILE_DISPOSITION_INFO_CLASS 4
#define IOCTL_STORAGE_QUERY_PROPERTY 0x002D1400u
#define STORAGE_DEVICE_SEEK_PENALTY_PROPERTY 7
#define PROPERTY_STANDARD_QUERY 0

/* Win32 error code for an errno value. */
static DWORD win32_error(int e)
{
    switch (e) {
    case 0: return ERROR_SUCCESS;
    case ENOENT: return ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EMFILE: case ENFILE: return ERROR_TOO_MANY_OPEN_FILES;
    case EACCES: case EPERM: case EROFS: case EISDIR: return ERROR_ACCESS_DENIED;
    case EBADF: return ERROR_INVALID_HANDLE;
    case ENOMEM: return ERROR_NOT_ENOUGH_MEMORY;
    case EWOULDBLOCK: return ERROR_SHARING_VIOLATION;
    case EOPNOTSUPP: return ERROR_NOT_SUPPORTED;
    case EEXIST: return ERROR_FILE_EXISTS;
    case EINVAL: case ESRCH: return ERROR_INVALID_PARAMETER;
    case ENOSPC: return ERROR_DISK_FULL;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case EBUSY: return ERROR_BUSY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    case ELOOP: return ERROR_CANT_RESOLVE_FILENAME;
    default: return ERROR_GEN_FAILURE;
    }
}

/* SetLastError: Mono reads errno right after the call returns. */
static void set_last_error(DWORD code) { errno = (int)code; }

/* UTF-16 (surrogate pairs joined) to UTF-8; NULL on a bad string. */
static char *utf8_from_utf16(const WCHAR *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        } else if (c >= 0xD800 && c <= 0xDFFF) {
            free(out);
            return NULL;
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | (c >> 18)); *p++ = (char)(0x80 | ((c >> 12) & 0x3F)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to UTF-16 into out (room for cap units, may be NULL); returns the units needed without
 * the terminator. Bytes that are not valid UTF-8 become U+FFFD. */
static size_t utf16_from_utf8(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = 0xFFFD;
        int len = 1;
        if (p[0] < 0x80) c = p[0];
        else if ((p[0] & 0xE0) == 0xC0 && (p[1] & 0xC0) == 0x80) { c = ((p[0] & 0x1Fu) << 6) | (p[1] & 0x3F); len = 2; }
        else if ((p[0] & 0xF0) == 0xE0 && (p[1] & 0xC0) == 0x80 && (p[2] & 0xC0) == 0x80) { c = ((p[0] & 0x0Fu) << 12) | ((p[1] & 0x3Fu) << 6) | (p[2] & 0x3F); len = 3; }
        else if ((p[0] & 0xF8) == 0xF0 && (p[1] & 0xC0) == 0x80 && (p[2] & 0xC0) == 0x80 && (p[3] & 0xC0) == 0x80) { c = ((p[0] & 0x07u) << 18) | ((p[1] & 0x3Fu) << 12) | ((p[2] & 0x3Fu) << 6) | (p[3] & 0x3F); len = 4; }
        p += len;
        if (c >= 0x10000) {
            if (out && n + 1 < cap) { out[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); out[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (out && n < cap) out[n] = (WCHAR)c;
            n++;
        }
    }
    return n;
}

/* A Win32 path as a Linux path (malloc'd), or NULL with the last error set. */
static char *linux_path(const WCHAR *name)
{
    if (!name || !name[0]) { set_last_error(name ? ERROR_PATH_NOT_FOUND : ERROR_INVALID_PARAMETER); return NULL; }
    char *s = utf8_from_utf16(name);
    if (!s) { set_last_error(ERROR_INVALID_NAME); return NULL; }
    if (strncmp(s, "\\\\?\\", 4) == 0) {
        if (strncmp(s + 4, "UNC\\", 4) == 0) { free(s); set_last_error(ERROR_BAD_NETPATH); return NULL; }
        memmove(s, s + 4, strlen(s + 4) + 1);
    } else if ((s[0] == '\\' || s[0] == '/') && (s[1] == '\\' || s[1] == '/')) {
        DWORD err = (s[2] == '.' || s[2] == '?') ? ERROR_FILE_NOT_FOUND : ERROR_BAD_NETPATH;
        free(s);
        set_last_error(err);
        return NULL;
    }
    return s;
}

/* File descriptors are the handles; stdio numbers are moved up so no handle is NULL. */
static HANDLE fd_handle(int fd, BOOL inherit)
{
    if (fd < 3) {
        int moved = fcntl(fd, inherit ? F_DUPFD : F_DUPFD_CLOEXEC, 3);
        close(fd);
        fd = moved;
        if (fd < 0) { set_last_error(win32_error(errno)); return INVALID_HANDLE_VALUE; }
    }
    return (HANDLE)(intptr_t)fd;
}

static int handle_fd(HANDLE h)
{
    intptr_t v = (intptr_t)h;
    return (v <= 0 || v > INT_MAX) ? -1 : (int)v;
}

/* Windows attribute bits for an lstat result (and whether a link points at a directory). */
static DWORD attributes_of(const char *path, const struct stat *st)
{
    DWORD a = 0;
    const char *base = strrchr(path, '/');
    base = base ? base + 1 : path;
    if (S_ISLNK(st->st_mode)) {
        struct stat target;
        a |= FILE_ATTRIBUTE_REPARSE_POINT;
        if (stat(path, &target) == 0 && S_ISDIR(target.st_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
    } else {
        if (S_ISDIR(st->st_mode)) a |= FILE_ATTRIBUTE_DIRECTORY;
        if (!(st->st_mode & S_IWUSR)) a |= FILE_ATTRIBUTE_READONLY;
    }
    if (base[0] == '.' && strcmp(base, ".") != 0 && strcmp(base, "..") != 0) a |= FILE_ATTRIBUTE_HIDDEN;
    return a ? a : FILE_ATTRIBUTE_NORMAL;
}

EXPORT DWORD GetFileAttributesW(const WCHAR *lpFileName)
{
    char *path = linux_path(lpFileName);
    if (!path) return INVALID_FILE_ATTRIBUTES;
    struct stat st;
    DWORD result = lstat(path, &st) == 0 ? attributes_of(path, &st) : INVALID_FILE_ATTRIBUTES;
    int e = errno;
    free(path);
    if (result == INVALID_FILE_ATTRIBUTES) set_last_error(win32_error(e));
    return result;
}

typedef struct {
    DWORD dwLength;
    DWORD dwMemoryLoad;
    ULONGLONG ullTotalPhys;
    ULONGLONG ullAvailPhys;
    ULONGLONG ullTotalPageFile;
    ULONGLONG ullAvailPageFile;
    ULONGLONG ullTotalVirtual;
    ULONGLONG ullAvailVirtual;
    ULONGLONG ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

/* Value in kB of a "Name:  123 kB" line of a /proc file, in bytes; -1 when absent. */
static long long proc_kb(const char *file, const char *name)
{
    FILE *f = fopen(file, "re");
    if (!f) return -1;
    char line[256];
    size_t len = strlen(name);
    long long v = -1;
    while (fgets(line, sizeof line, f)) {
        if (strncmp(line, name, len) == 0 && line[len] == ':') { v = atoll(line + len + 1) * 1024; break; }
    }
    fclose(f);
    return v;
}

/* Physical memory from MemTotal/MemAvailable; the commit limit is RAM plus swap and the
 * available commit is that limit less Committed_AS. */
EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *lpBuffer)
{
    if (!lpBuffer || lpBuffer->dwLength != sizeof(MEMORYSTATUSEX)) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    long long total = proc_kb("/proc/meminfo", "MemTotal");
    long long avail = proc_kb("/proc/meminfo", "MemAvailable");
    if (avail < 0) avail = proc_kb("/proc/meminfo", "MemFree");
    long long swapTotal = proc_kb("/proc/meminfo", "SwapTotal");
    long long swapFree = proc_kb("/proc/meminfo", "SwapFree");
    long long committed = proc_kb("/proc/meminfo", "Committed_AS");
    if (total <= 0 || avail < 0) { set_last_error(ERROR_GEN_FAILURE); return 0; }
    if (swapTotal < 0) swapTotal = 0;
    if (swapFree < 0) swapFree = 0;
    unsigned long long limit = (unsigned long long)(total + swapTotal);
    lpBuffer->dwMemoryLoad = (DWORD)((total - avail) * 100 / total);
    lpBuffer->ullTotalPhys = (ULONGLONG)total;
    lpBuffer->ullAvailPhys = (ULONGLONG)avail;
    lpBuffer->ullTotalPageFile = limit;
    lpBuffer->ullAvailPageFile = committed < 0 ? (ULONGLONG)(avail + swapFree)
        : ((unsigned long long)committed < limit ? limit - (unsigned long long)committed : 0);
    /* The user address space of a 64-bit Windows process, less this process's mappings. */
    long long vm = proc_kb("/proc/self/status", "VmSize");
    lpBuffer->ullTotalVirtual = 0x7FFFFFFE0000ull;
    lpBuffer->ullAvailVirtual = vm > 0 ? 0x7FFFFFFE0000ull - (ULONGLONG)vm : 0x7FFFFFFE0000ull;
    lpBuffer->ullAvailExtendedVirtual = 0;
    return 1;
}

/* FILETIMEs are 100-ns counts; /proc/stat gives USER_HZ ticks summed over all CPUs. As on
 * Windows, kernel time includes idle time. */
EXPORT BOOL GetSystemTimes(ULONGLONG *lpIdleTime, ULONGLONG *lpKernelTime, ULONGLONG *lpUserTime)
{
    FILE *f = fopen("/proc/stat", "re");
    if (!f) { set_last_error(win32_error(errno)); return 0; }
    unsigned long long user = 0, nice = 0, sys = 0, idle = 0, iowait = 0, irq = 0, softirq = 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &user, &nice, &sys, &idle, &iowait, &irq, &softirq);
    fclose(f);
    if (n < 4) { set_last_error(ERROR_GEN_FAILURE); return 0; }
    long hz = sysconf(_SC_CLK_TCK);
    unsigned long long scale = 10000000ull / (unsigned long long)(hz > 0 ? hz : 100);
    unsigned long long idleAll = idle + iowait;
    if (lpIdleTime) *lpIdleTime = idleAll * scale;
    if (lpKernelTime) *lpKernelTime = (sys + irq + softirq + idleAll) * scale;
    if (lpUserTime) *lpUserTime = (user + nice) * scale;
    return 1;
}

/* Milliseconds since boot, suspend included, as Windows counts them. */
EXPORT ULONGLONG GetTickCount64(void)
{
    struct timespec ts;
    if (clock_gettime(CLOCK_BOOTTIME, &ts) != 0) clock_gettime(CLOCK_MONOTONIC, &ts);
    return (ULONGLONG)ts.tv_sec * 1000ull + (ULONGLONG)ts.tv_nsec / 1000000ull;
}

/* The handle is an open /proc/<pid> directory; NULL when there is no such process. */
EXPORT HANDLE OpenProcess(DWORD dwDesiredAccess, BOOL bInheritHandle, DWORD dwProcessId)
{
    (void)dwDesiredAccess;
    char path[32];
    snprintf(path, sizeof path, "/proc/%u", dwProcessId);
    int fd = dwProcessId == 0 ? -1 : open(path, O_RDONLY | O_DIRECTORY | (bInheritHandle ? 0 : O_CLOEXEC));
    if (fd < 0) {
        set_last_error(errno == ENOENT || dwProcessId == 0 ? ERROR_INVALID_PARAMETER : win32_error(errno));
        return NULL;
    }
    HANDLE h = fd_handle(fd, bInheritHandle);
    return h == INVALID_HANDLE_VALUE ? NULL : h;
}

EXPORT BOOL CloseHandle(HANDLE hObject)
{
    int fd = handle_fd(hObject);
    if (fd < 0 || close(fd) != 0) { set_last_error(ERROR_INVALID_HANDLE); return 0; }
    return 1;
}

typedef struct {
    DWORD nLength;
    void *lpSecurityDescriptor;
    BOOL bInheritHandle;
} SECURITY_ATTRIBUTES;

/* Opens files and (with FILE_FLAG_BACKUP_SEMANTICS) directories. FILE_FLAG_OPEN_REPARSE_POINT
 * opens a symbolic link itself. Without read or write access the descriptor is O_PATH. */
EXPORT HANDLE CreateFileW(const WCHAR *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode,
                          SECURITY_ATTRIBUTES *lpSecurityAttributes, DWORD dwCreationDisposition,
                          DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    (void)hTemplateFile;
    char *path = linux_path(lpFileName);
    if (!path) return INVALID_HANDLE_VALUE;
    BOOL inherit = lpSecurityAttributes && lpSecurityAttributes->bInheritHandle;
    BOOL noFollow = (dwFlagsAndAttributes & FILE_FLAG_OPEN_REPARSE_POINT) != 0;
    struct stat st;
    int exists = lstat(path, &st) == 0;
    BOOL isLink = exists && S_ISLNK(st.st_mode);
    if (isLink && !noFollow) exists = stat(path, &st) == 0;
    BOOL isDir = exists && S_ISDIR(st.st_mode);
    DWORD err = ERROR_SUCCESS;
    int flags = inherit ? 0 : O_CLOEXEC;

    switch (dwCreationDisposition) {
    case CREATE_NEW: flags |= O_CREAT | O_EXCL; break;
    case CREATE_ALWAYS: flags |= O_CREAT | O_TRUNC; break;
    case OPEN_EXISTING: break;
    case OPEN_ALWAYS: flags |= O_CREAT; break;
    case TRUNCATE_EXISTING: flags |= O_TRUNC; break;
    default: err = ERROR_INVALID_PARAMETER; break;
    }
    if (!err && isDir && !(dwFlagsAndAttributes & FILE_FLAG_BACKUP_SEMANTICS)) err = ERROR_ACCESS_DENIED;
    if (!err && dwCreationDisposition == CREATE_NEW && (exists || isLink)) err = ERROR_FILE_EXISTS;
    if (err) { free(path); set_last_error(err); return INVALID_HANDLE_VALUE; }

    BOOL read = (dwDesiredAccess & (GENERIC_READ | GENERIC_ALL | FILE_READ_DATA)) != 0;
    BOOL write = (dwDesiredAccess & (GENERIC_WRITE | GENERIC_ALL | FILE_WRITE_DATA | FILE_APPEND_DATA)) != 0;
    if (isLink && noFollow) flags = (flags & O_CLOEXEC) | O_PATH | O_NOFOLLOW;
    else if (isDir) flags = (flags & O_CLOEXEC) | (read ? O_RDONLY : O_PATH) | O_DIRECTORY;
    else if (read && write) flags |= O_RDWR;
    else if (write) flags |= O_WRONLY;
    else if (read || (flags & (O_CREAT | O_TRUNC))) flags |= O_RDONLY;
    else flags |= O_PATH;

    int fd = open(path, flags, 0666);
    free(path);
    if (fd < 0) { set_last_error(win32_error(errno)); return INVALID_HANDLE_VALUE; }
    if (!(flags & O_PATH) && flock(fd, (dwShareMode == 0 ? LOCK_EX : LOCK_SH) | LOCK_NB) != 0 && errno == EWOULDBLOCK) {
        close(fd);
        set_last_error(ERROR_SHARING_VIOLATION);
        return INVALID_HANDLE_VALUE;
    }
    HANDLE h = fd_handle(fd, inherit);
    if (h != INVALID_HANDLE_VALUE)
        set_last_error(exists && (dwCreationDisposition == CREATE_ALWAYS || dwCreationDisposition == OPEN_ALWAYS) ? ERROR_ALREADY_EXISTS : ERROR_SUCCESS);
    return h;
}

/* The path that /proc/self/fd gives for a handle (malloc'd), or NULL with the last error set. */
static char *handle_path(HANDLE h)
{
    int fd = handle_fd(h);
    char link[64], buf[PATH_MAX];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    ssize_t n = fd < 0 ? -1 : readlink(link, buf, sizeof buf - 1);
    if (n < 0) { set_last_error(fd < 0 || errno == ENOENT ? ERROR_INVALID_HANDLE : win32_error(errno)); return NULL; }
    buf[n] = 0;
    if (buf[0] != '/') { set_last_error(ERROR_INVALID_HANDLE); return NULL; }
    return strdup(buf);
}

/* VOLUME_NAME_DOS gives \\?\ before the Linux path, VOLUME_NAME_NONE the path alone; the GUID
 * and NT forms are not supported. */
EXPORT DWORD GetFinalPathNameByHandleW(HANDLE hFile, WCHAR *lpszFilePath, DWORD cchFilePath, DWORD dwFlags)
{
    DWORD volume = dwFlags & VOLUME_NAME_MASK;
    if (volume != 0 && volume != VOLUME_NAME_NONE) { set_last_error(ERROR_NOT_SUPPORTED); return 0; }
    char *path = handle_path(hFile);
    if (!path) return 0;
    const char *prefix = volume == 0 ? "\\\\?\\" : "";
    size_t plen = strlen(prefix);
    size_t need = plen + utf16_from_utf8(path, NULL, 0);
    if (!lpszFilePath || need >= cchFilePath) { free(path); return (DWORD)(need + 1); }
    for (size_t i = 0; i < plen; i++) lpszFilePath[i] = (WCHAR)prefix[i];
    utf16_from_utf8(path, lpszFilePath + plen, cchFilePath - plen);
    lpszFilePath[need] = 0;
    free(path);
    return (DWORD)need;
}

/* Only FileDispositionInfo. The entry is removed at once (Windows removes it at the last close),
 * and only when the name in its directory still refers to the handle's file. */
EXPORT BOOL SetFileInformationByHandle(HANDLE hFile, int FileInformationClass, void *lpFileInformation, DWORD dwBufferSize)
{
    if (FileInformationClass != FILE_DISPOSITION_INFO_CLASS) { set_last_error(ERROR_NOT_SUPPORTED); return 0; }
    if (!lpFileInformation || dwBufferSize < 1) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    if (!*(unsigned char *)lpFileInformation) return 1;
    struct stat st, named;
    if (fstat(handle_fd(hFile), &st) != 0) { set_last_error(ERROR_INVALID_HANDLE); return 0; }
    char *path = handle_path(hFile);
    if (!path) return 0;
    char *slash = strrchr(path, '/');
    const char *name = slash + 1;
    *slash = 0;
    int dfd = open(slash == path ? "/" : path, O_PATH | O_DIRECTORY | O_CLOEXEC);
    DWORD err = ERROR_SUCCESS;
    if (dfd < 0) err = win32_error(errno);
    else if (fstatat(dfd, name, &named, AT_SYMLINK_NOFOLLOW) != 0 || named.st_dev != st.st_dev || named.st_ino != st.st_ino) err = ERROR_FILE_NOT_FOUND;
    else if (unlinkat(dfd, name, S_ISDIR(st.st_mode) ? AT_REMOVEDIR : 0) != 0) err = win32_error(errno);
    if (dfd >= 0) close(dfd);
    free(path);
    if (err) { set_last_error(err); return 0; }
    return 1;
}

typedef struct {
    DWORD dwLowDateTime;
    DWORD dwHighDateTime;
} FILETIME;

typedef struct {
    DWORD dwFileAttributes;
    FILETIME ftCreationTime;
    FILETIME ftLastAccessTime;
    FILETIME ftLastWriteTime;
    DWORD nFileSizeHigh;
    DWORD nFileSizeLow;
    DWORD dwReserved0;
    DWORD dwReserved1;
    WCHAR cFileName[260];
    WCHAR cAlternateFileName[14];
} WIN32_FIND_DATAW;

static FILETIME filetime_of(struct timespec ts)
{
    ULONGLONG t = ((ULONGLONG)ts.tv_sec + 11644473600ull) * 10000000ull + (ULONGLONG)ts.tv_nsec / 100;
    FILETIME ft = { (DWORD)t, (DWORD)(t >> 32) };
    return ft;
}

static const char find_handle_mark[] = "kernel32-stand-in find handle";

/* Looks up one name (lstat: a link is reported, with IO_REPARSE_TAG_SYMLINK in dwReserved0).
 * Wildcards are refused, since FindNextFileW is not part of this stand-in. */
EXPORT HANDLE FindFirstFileW(const WCHAR *lpFileName, WIN32_FIND_DATAW *lpFindFileData)
{
    char *path = linux_path(lpFileName);
    if (!path) return INVALID_HANDLE_VALUE;
    const char *base = strrchr(path, '/');
    base = base ? base + 1 : path;
    struct stat st;
    DWORD err = ERROR_SUCCESS;
    if (strpbrk(base, "*?")) err = ERROR_INVALID_NAME;
    else if (!base[0]) err = ERROR_FILE_NOT_FOUND;
    else if (lstat(path, &st) != 0) err = win32_error(errno);
    if (err) { free(path); set_last_error(err); return INVALID_HANDLE_VALUE; }

    memset(lpFindFileData, 0, sizeof *lpFindFileData);
    lpFindFileData->dwFileAttributes = attributes_of(path, &st);
    lpFindFileData->ftCreationTime = filetime_of(st.st_ctim);
    lpFindFileData->ftLastAccessTime = filetime_of(st.st_atim);
    lpFindFileData->ftLastWriteTime = filetime_of(st.st_mtim);
    if (S_ISLNK(st.st_mode)) lpFindFileData->dwReserved0 = IO_REPARSE_TAG_SYMLINK;
    else if (!S_ISDIR(st.st_mode)) {
        lpFindFileData->nFileSizeHigh = (DWORD)((ULONGLONG)st.st_size >> 32);
        lpFindFileData->nFileSizeLow = (DWORD)st.st_size;
    }
    if (utf16_from_utf8(base, lpFindFileData->cFileName, 259) > 259) lpFindFileData->cFileName[259] = 0;
    free(path);
    return (HANDLE)find_handle_mark;
}

EXPORT BOOL FindClose(HANDLE hFindFile)
{
    if (hFindFile != (HANDLE)find_handle_mark) { set_last_error(ERROR_INVALID_HANDLE); return 0; }
    return 1;
}

typedef struct {
    DWORD Version;
    DWORD Size;
    unsigned char IncursSeekPenalty;
} DEVICE_SEEK_PENALTY_DESCRIPTOR;

/* Only IOCTL_STORAGE_QUERY_PROPERTY for StorageDeviceSeekPenaltyProperty: the block device of
 * the handle (the device itself, or the one holding the file) is rotational or not, read from
 * /sys/dev/block/M:m/queue/rotational or, for a partition, its disk's. */
EXPORT BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize,
                            void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned, void *lpOverlapped)
{
    (void)lpOverlapped;
    struct stat st;
    if (fstat(handle_fd(hDevice), &st) != 0) { set_last_error(ERROR_INVALID_HANDLE); return 0; }
    if (dwIoControlCode != IOCTL_STORAGE_QUERY_PROPERTY) { set_last_error(ERROR_INVALID_FUNCTION); return 0; }
    if (!lpInBuffer || nInBufferSize < 8) { set_last_error(ERROR_INVALID_PARAMETER); return 0; }
    const int32_t *query = lpInBuffer;
    if (query[0] != STORAGE_DEVICE_SEEK_PENALTY_PROPERTY || query[1] != PROPERTY_STANDARD_QUERY) { set_last_error(ERROR_NOT_SUPPORTED); return 0; }
    if (!lpOutBuffer || nOutBufferSize < sizeof(DEVICE_SEEK_PENALTY_DESCRIPTOR)) { set_last_error(ERROR_INSUFFICIENT_BUFFER); return 0; }
    dev_t dev = S_ISBLK(st.st_mode) ? st.st_rdev : st.st_dev;
    char file[96];
    int c = EOF;
    const char *forms[] = { "/sys/dev/block/%u:%u/queue/rotational", "/sys/dev/block/%u:%u/../queue/rotational" };
    for (int i = 0; i < 2 && c == EOF; i++) {
        snprintf(file, sizeof file, forms[i], major(dev), minor(dev));
        FILE *f = fopen(file, "re");
        if (f) { c = fgetc(f); fclose(f); }
    }
    if (c != '0' && c != '1') { set_last_error(ERROR_NOT_SUPPORTED); return 0; }
    DEVICE_SEEK_PENALTY_DESCRIPTOR *d = lpOutBuffer;
    d->Version = sizeof *d;
    d->Size = sizeof *d;
    d->IncursSeekPenalty = c == '1';
    if (lpBytesReturned) *lpBytesReturned = sizeof *d;
    return 1;
}
