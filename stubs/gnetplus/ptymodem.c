/*
 * Stands in for the modem lines (DTR, RTS, CTS, DSR, CD) of a real serial port.
 * Preload library: a pseudo-terminal has no modem lines, so the kernel refuses TIOCMGET,
 * TIOCMSET, TIOCMBIS and TIOCMBIC with ENOTTY, and Mono's SerialPort.Open (which sets DTR and
 * RTS through libMonoPosixHelper) fails. With LD_PRELOAD=.../libptymodem.so these calls succeed
 * on a pseudo-terminal; the line state is kept per descriptor and otherwise ignored. Any other
 * device or request goes to the real ioctl unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>
#include <sys/sysmacros.h>
#include <sys/stat.h>

#define MAX_FD 1024

static int lines[MAX_FD];

typedef int (*ioctl_fn)(int, unsigned long, ...);

/* Unix 98 pseudo-terminal slaves (/dev/pts/N) have majors 136..143. */
static int is_pty(int fd)
{
    struct stat st;
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode) &&
           major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143;
}

int ioctl(int fd, unsigned long request, ...)
{
    static ioctl_fn real_ioctl;
    va_list ap;
    void *arg;

    va_start(ap, request);
    arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
    {
        real_ioctl = (ioctl_fn)dlsym(RTLD_NEXT, "ioctl");
    }
    if ((request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC) &&
        fd >= 0 && fd < MAX_FD && is_pty(fd))
    {
        int *bits = (int *)arg;
        switch (request)
        {
        case TIOCMGET: *bits = lines[fd]; break;
        case TIOCMSET: lines[fd] = *bits; break;
        case TIOCMBIS: lines[fd] |= *bits; break;
        case TIOCMBIC: lines[fd] &= ~*bits; break;
        }
        return 0;
    }
    return real_ioctl(fd, request, arg);
}
