/*
 * Stand-in, part of the SmartLink stand-in (smartlink.c): a preload library for the process that
 * opens the stand-in's port. Mono's SerialPort.Open reads and sets the modem lines (TIOCMGET,
 * TIOCMSET) and, for rates such as 115000, the serial settings (TIOCGSERIAL, TIOCSSERIAL); a
 * pseudo-terminal has neither and fails them with "Inappropriate ioctl for device". On a terminal
 * that refuses them, these calls succeed here: no modem line is up and the serial settings are zero.
 * Every other call goes to the C library unchanged. Use: LD_PRELOAD=/path/to/stubs/bin/libptyioctl.so
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <linux/serial.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <unistd.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*next)(int, unsigned long, ...);
    va_list args;
    void *arg;
    int result;

    va_start(args, request);
    arg = va_arg(args, void *);
    va_end(args);
    if (!next)
        next = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    result = next(fd, request, arg);
    if (result < 0 && errno == ENOTTY && isatty(fd))
    {
        switch (request)
        {
        case TIOCMGET:
            *(int *)arg = 0;
            return 0;
        case TIOCGSERIAL:
            memset(arg, 0, sizeof(struct serial_struct));
            return 0;
        case TIOCMSET:
        case TIOCMBIS:
        case TIOCMBIC:
        case TIOCSSERIAL:
            return 0;
        }
    }
    return result;
}
