/* Stand-in for a serial port's driver, loaded with LD_PRELOAD into the program's process: it lets
 * Mono's SerialPort open a pseudo-terminal (the virtual serial line) as if it were a serial port.
 * tcsetattr is done with the plain TCSETS ioctl, since a pseudo-terminal drops PARENB and glibc
 * then returns EINVAL; TIOCMGET/TIOCMSET, which a line without modem lines refuses, read as no
 * lines set and succeed. Everything else goes to the real calls. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <termios.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    int rc = real_ioctl(fd, request, arg);
    if (rc < 0 && (errno == ENOTTY || errno == EINVAL) && (request == TIOCMGET || request == TIOCMSET)) {
        if (request == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return rc;
}

int tcsetattr(int fd, int optional_actions, const struct termios *t)
{
    /* TCSANOW, TCSADRAIN and TCSAFLUSH map to TCSETS, TCSETSW and TCSETSF; the kernel reads only
     * the leading fields, which glibc's struct termios shares with its own. */
    return ioctl(fd, TCSETS + optional_actions, t);
}
