/* Stand-in for the two Windows kernel32.dll calls that SHPIO makes, GetConsoleWindow and
 * GetTempFileName, for Mono on Linux: not Windows. SHPIO.exe.config maps kernel32.dll here. */
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

/* Non-zero when standard error is a terminal. */
void *GetConsoleWindow(void)
{
    return isatty(2) ? (void *)1 : NULL;
}

/* Creates a new empty file <path>/<first 3 chars of prefix><hex>.tmp and returns its number,
 * 0 on failure. */
unsigned GetTempFileName(const char *path, const char *prefix, unsigned unique, char *name)
{
    size_t len = strlen(path);
    const char *sep = (len > 0 && path[len - 1] == '/') ? "" : "/";
    unsigned start = ((unsigned)getpid() * 31u + (unsigned)time(NULL)) & 0xFFFFu;
    (void)unique;
    for (unsigned i = 0; i < 0x10000u; i++) {
        unsigned n = (start + i) & 0xFFFFu;
        if (n == 0)
            continue;
        snprintf(name, 260, "%s%s%.3s%X.tmp", path, sep, prefix, n);
        int fd = open(name, O_CREAT | O_EXCL | O_WRONLY, 0600);
        if (fd >= 0) {
            close(fd);
            return n;
        }
        if (errno != EEXIST)
            return 0;
    }
    return 0;
}
