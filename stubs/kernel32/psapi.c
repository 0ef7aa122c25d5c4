/*
 * Stand-in for Windows' psapi.dll, for running the program under Mono on Linux. build.sh compiles
 * it to libpsapi.so and maps "psapi.dll" here in the same Mono config as the kernel32 stand-in.
 * It exports the one psapi function the program calls, EmptyWorkingSet, and does the real work:
 * the handle is the open /proc/<pid> directory that the kernel32 stand-in's OpenProcess gives,
 * and every range listed in /proc/<pid>/maps is paged out with process_madvise(MADV_PAGEOUT)
 * through a pidfd. Ranges the kernel refuses ([vvar], locked memory) are passed over; the call
 * succeeds when at least one range was paged out. Any other handle is ERROR_INVALID_HANDLE. As on
 * Windows, the process is not stopped and its pages come back as it touches them.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/syscall.h>
#include <sys/uio.h>
#include <unistd.h>

#ifndef MADV_PAGEOUT
#define MADV_PAGEOUT 21
#endif

#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87

typedef int BOOL;
typedef void *HANDLE;

/* SetLastError: Mono reads errno right after the call returns. */
static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* The process id of a handle that is an open /proc/<pid> directory; 0 for any other handle. */
static int handle_pid(HANDLE h)
{
    intptr_t fd = (intptr_t)h;
    char link[64], target[64], rest;
    int pid = 0;
    if (fd <= 0 || fd > INT_MAX) return 0;
    snprintf(link, sizeof link, "/proc/self/fd/%d", (int)fd);
    ssize_t n = readlink(link, target, sizeof target - 1);
    if (n <= 0) return 0;
    target[n] = 0;
    return sscanf(target, "/proc/%d%c", &pid, &rest) == 1 && pid > 0 ? pid : 0;
}

__attribute__((visibility("default"))) BOOL EmptyWorkingSet(HANDLE hProcess)
{
    int pid = handle_pid(hProcess);
    if (!pid) return fail(ERROR_INVALID_HANDLE);
    int pidfd = (int)syscall(SYS_pidfd_open, pid, 0);
    if (pidfd < 0) return fail(errno == ESRCH ? ERROR_INVALID_PARAMETER : ERROR_ACCESS_DENIED);

    char path[32];
    snprintf(path, sizeof path, "/proc/%d/maps", pid);
    FILE *maps = fopen(path, "re");
    if (!maps) {
        close(pidfd);
        return fail(ERROR_ACCESS_DENIED);
    }
    char *line = NULL;
    size_t cap = 0;
    int paged = 0, lastErrno = 0;
    while (getline(&line, &cap, maps) > 0) {
        unsigned long start, end;
        if (sscanf(line, "%lx-%lx", &start, &end) != 2 || end <= start) continue;
        struct iovec range = { (void *)start, end - start };
        if (syscall(SYS_process_madvise, pidfd, &range, 1, MADV_PAGEOUT, 0) >= 0) paged++;
        else lastErrno = errno;
    }
    free(line);
    fclose(maps);
    close(pidfd);
    if (paged) return 1;
    return fail(lastErrno == ENOSYS || lastErrno == EINVAL ? ERROR_NOT_SUPPORTED : ERROR_ACCESS_DENIED);
}
