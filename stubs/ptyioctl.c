/*
 * Stand-in for the modem lines of a real serial port, loaded with LD_PRELOAD by stubs/run.sh.
 * A pseudo-terminal has no DTR or RTS: Mono's SerialPort.Open sets them with ioctl TIOCMGET and
 * TIOCMSET, which a pty refuses with ENOTTY. Every ioctl goes on to libc; only where one of the
 * modem-line calls fails with ENOTTY or EINVAL is success reported (TIOCMGET: no line set).
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    result = real_ioctl(fd, request, arg);
    if (result == -1 && (errno == ENOTTY || errno == EINVAL)
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        result = 0;
    }
    return result;
}
