/* Stand-in for a real serial port's line control, for tests on a pseudo-terminal pair.
 * Loaded with LD_PRELOAD into Mono. A pseudo-terminal has no modem lines and no parity, so
 * Mono's SerialPort.Open fails on it: ioctl TIOCMGET/TIOCMSET answer ENOTTY and tcsetattr
 * with parity on answers EINVAL. This makes exactly those two failures succeed (TIOCMGET
 * reports no lines set; tcsetattr is applied again without parity) and passes every other
 * call through. Build: gcc -shared -fPIC -o ptyshim.so ptyshim.c -ldl */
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
    void *arg;
    int ret;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, void *))dlsym(RTLD_NEXT, "ioctl");
    ret = real_ioctl(fd, request, arg);
    if (ret < 0 && errno == ENOTTY && request == TIOCMGET) {
        *(int *)arg = 0;
        return 0;
    }
    if (ret < 0 && errno == ENOTTY && request == TIOCMSET)
        return 0;
    return ret;
}

int tcsetattr(int fd, int optional_actions, const struct termios *termios_p)
{
    static int (*real_tcsetattr)(int, int, const struct termios *);
    struct termios no_parity;
    int ret;

    if (!real_tcsetattr)
        real_tcsetattr = (int (*)(int, int, const struct termios *))dlsym(RTLD_NEXT, "tcsetattr");
    ret = real_tcsetattr(fd, optional_actions, termios_p);
    if (ret < 0 && errno == EINVAL && (termios_p->c_cflag & PARENB)) {
        no_parity = *termios_p;
        no_parity.c_cflag &= ~(PARENB | PARODD);
        ret = real_tcsetattr(fd, optional_actions, &no_parity);
    }
    return ret;
}
