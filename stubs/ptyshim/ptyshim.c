/* Stand-in for the modem lines of a serial port on a pty: an LD_PRELOAD shim for Mono's
 * System.IO.Ports.SerialPort (MonoPosixHelper), whose Open sets DTR and RTS. A pty has no modem
 * lines, so the modem-line ioctls that fail on it (TIOCMGET, TIOCMSET, TIOCMBIS, TIOCMBIC)
 * succeed here as on a null-modem cable to a peer that holds its DTR and RTS up: the fd keeps its
 * own DTR and RTS, and CTS, DSR and CD read as on. Every other ioctl goes to libc unchanged. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

#define MAX_FD 4096
static int lines[MAX_FD]; /* DTR and RTS per fd, stored inverted so 0 means both up */

int ioctl(int fd, unsigned long req, ...)
{
    static int (*real)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real) real = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int r = real(fd, req, arg);
    if (r == 0 || (errno != ENOTTY && errno != EINVAL) || fd < 0 || fd >= MAX_FD
        || (req != TIOCMGET && req != TIOCMSET && req != TIOCMBIS && req != TIOCMBIC))
        return r;
    int own = (lines[fd] ^ (TIOCM_DTR | TIOCM_RTS)) & (TIOCM_DTR | TIOCM_RTS), *bits = arg;
    if (req == TIOCMGET) *bits = own | TIOCM_CTS | TIOCM_DSR | TIOCM_CAR;
    else own = req == TIOCMSET ? *bits : req == TIOCMBIS ? own | *bits : own & ~*bits;
    lines[fd] = (own ^ (TIOCM_DTR | TIOCM_RTS)) & (TIOCM_DTR | TIOCM_RTS);
    return 0;
}
