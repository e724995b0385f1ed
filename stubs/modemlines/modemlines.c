/*
 * Stand-in for a serial port's modem lines (a device), for terminal's serial
 * mode on a pseudo-terminal pair made by socat (see the README).  A pty has no
 * modem lines, so Mono's SerialPort fails to open it when it sets DTR and RTS.
 * Loaded with LD_PRELOAD, this wraps ioctl: where the real call fails with
 * ENOTTY, setting the lines succeeds and reading them answers CTS, DSR and CD
 * on.  Every other call goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <stddef.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (real_ioctl == NULL)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real_ioctl(fd, request, arg);
    if (r == -1 && errno == ENOTTY) {
        switch (request) {
        case TIOCMBIS: case TIOCMBIC: case TIOCMSET:
            return 0;
        case TIOCMGET:
            *(int *)arg = TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
            return 0;
        }
    }
    return r;
}
