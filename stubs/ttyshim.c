/* Stand-in for a serial driver's modem lines: LD_PRELOAD library for running Mono's SerialPort on a
 * socat pty. Mono's SerialPort.Open() sets DTR/RTS through TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC, which
 * a pty lacks; where the real call fails, those four succeed (TIOCMGET reports the lines up). Every
 * other call passes through. Build: gcc -shared -fPIC -o ttyshim.so ttyshim.c -ldl */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET)
            *(int *)arg = TIOCM_DTR | TIOCM_RTS | TIOCM_CTS | TIOCM_DSR | TIOCM_CD;
        return 0;
    }
    return result;
}
