/* Stand-in for a serial device's modem lines (DTR, RTS, ...), which a pseudo-terminal lacks.
 * Preloaded with LD_PRELOAD: where the real ioctl fails with ENOTTY for TIOCMGET or TIOCMSET,
 * the lines are kept here and reported back; every other call passes through unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, arg);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET) *(int *)arg = lines;
        else lines = *(int *)arg;
        return 0;
    }
    return result;
}
