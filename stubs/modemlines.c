/*
 * Stand-in for a serial port's modem lines (DTR, RTS, ...), loaded with LD_PRELOAD by stubs/board.
 * A pseudo-terminal has no such lines, and System.IO.Ports throws "Inappropriate ioctl for
 * device" when CYRILIA sets DtrEnable or RtsEnable on one. Where the real ioctl fails with ENOTTY
 * for TIOCMGET, TIOCMSET, TIOCMBIS or TIOCMBIC, this answers it from a kept set of line bits;
 * every other call is passed on unchanged.
 * Build: gcc -shared -fPIC -o modemlines.so modemlines.c -ldl
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int lines;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    int rc = real_ioctl(fd, request, arg);
    if (rc != -1 || errno != ENOTTY || !arg)
        return rc;

    int *bits = arg;
    switch (request) {
    case TIOCMGET: *bits = lines; return 0;
    case TIOCMSET: lines = *bits; return 0;
    case TIOCMBIS: lines |= *bits; return 0;
    case TIOCMBIC: lines &= ~*bits; return 0;
    }
    return rc;
}
