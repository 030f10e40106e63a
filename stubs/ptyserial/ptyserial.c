/*
 * Stand-in for a real serial device's modem lines, loaded with LD_PRELOAD so that Mono's
 * SerialPort opens a pseudo-terminal (a socat pty pair made by the tests): when the real ioctl
 * fails with ENOTTY for TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, it answers 0 (no lines set), and for
 * TIOCGSERIAL/TIOCSSERIAL, which Mono uses for rates such as 2000000 baud, a zeroed record.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <linux/serial.h>
#include <string.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list list;
    va_start(list, request);
    void *argument = va_arg(list, void *);
    va_end(list);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real(fd, request, argument);
    if (result == -1 && errno == ENOTTY && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC
        || request == TIOCGSERIAL || request == TIOCSSERIAL)) {
        if (request == TIOCMGET && argument) *(int *)argument = 0;
        if (request == TIOCGSERIAL && argument) memset(argument, 0, sizeof(struct serial_struct));
        return 0;
    }
    return result;
}
