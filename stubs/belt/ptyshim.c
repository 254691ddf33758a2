/*
 * STAND-IN helper for the belt stand-in (stubs/belt): an LD_PRELOAD shim, not product code.
 * .NET's SerialPort sets DTR/RTS with the modem-line ioctls (TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC),
 * which a pseudo-terminal refuses with ENOTTY ("Inappropriate ioctl for device"). On a pty this
 * shim lets those calls succeed (reporting the lines as asserted); every other call is untouched.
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
    if (rc == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC)) {
        if (request == TIOCMGET && arg)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        errno = 0;
        return 0;
    }
    return rc;
}
