/*
 * Stand-in for the modem control lines (DTR/RTS) of a real serial port, for tests only.
 * SerialPortService opens its port with DTR and RTS on; a pseudo-terminal (the socat pair that
 * stands in for the scale's serial line) refuses those ioctls with ENOTTY. Loaded with
 * LD_PRELOAD, this ioctl() calls the real one and, when it fails with ENOTTY for
 * TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, reports success instead (TIOCMGET reads all lines off).
 * Built by tests/run.sh (gcc -shared -fPIC ... -ldl) and preloaded only for `dotnet test`.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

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
    if (rc == -1 && errno == ENOTTY &&
        (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg) *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return rc;
}
