/*
 * Stand-in for the modem lines of a serial port, for the controller stand-in's pseudo-terminal.
 * An LD_PRELOAD library: Mono's SerialPort.Open reads the modem lines with ioctl TIOCMGET, which a
 * pseudo-terminal refuses with ENOTTY. Where it does, this reports all lines low and succeeds;
 * every other call passes through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);

    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");

    result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY && request == TIOCMGET)
    {
        *(int *)arg = 0;
        return 0;
    }
    return result;
}
