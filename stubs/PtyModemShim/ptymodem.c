/* Stand-in for the modem lines of a real serial port: an LD_PRELOAD shim for runs and tests.
 * Mono's SerialPort.Open() sets DTR/RTS through the modem-line ioctls, which a pseudo-terminal
 * refuses with ENOTTY. When the real call fails so, this shim answers TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC
 * from a kept line state instead; every other call goes to the real ioctl unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

static int modem_lines = TIOCM_DSR | TIOCM_CTS | TIOCM_CD;

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    void *arg;
    int rc;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    rc = real_ioctl(fd, request, arg);
    if (rc == 0 || errno != ENOTTY || arg == 0)
        return rc;
    switch (request) {
    case TIOCMGET: *(int *)arg = modem_lines; return 0;
    case TIOCMSET: modem_lines = *(int *)arg; return 0;
    case TIOCMBIS: modem_lines |= *(int *)arg; return 0;
    case TIOCMBIC: modem_lines &= ~*(int *)arg; return 0;
    default: return rc;
    }
}
