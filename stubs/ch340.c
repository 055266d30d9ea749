/* Stand-in for a CH340 board's modem lines, preloaded into mono (LD_PRELOAD). A pty has no modem
 * lines, so where ioctl fails with ENOTTY for TIOCMGET or TIOCMSET this keeps them itself, and on
 * each change of RTS appends "<tty name> RTS 1" or "<tty name> RTS 0" to the file $CH340_LOG. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <sys/ioctl.h>
#include <unistd.h>

static int lines[1024];

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real)
        real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result != -1 || errno != ENOTTY || fd < 0 || fd >= 1024
        || (request != TIOCMGET && request != TIOCMSET))
        return result;
    if (request == TIOCMGET) {
        *(int *)arg = lines[fd];
        return 0;
    }
    int now = *(int *)arg;
    const char *log = getenv("CH340_LOG");
    if ((now ^ lines[fd]) & TIOCM_RTS && log) {
        FILE *f = fopen(log, "a");
        if (f) {
            fprintf(f, "%s RTS %d\n", ttyname(fd), (now & TIOCM_RTS) ? 1 : 0);
            fclose(f);
        }
    }
    lines[fd] = now;
    return 0;
}
