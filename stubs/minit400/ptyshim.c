/* Part of the MINI-T400ME stand-in (stubs/minit400): a library preloaded (LD_PRELOAD) into the Mono test run.
 * Mono 6.8's System.IO.Ports (libMonoPosixHelper: set_attributes, set_signal, get_signals) stops on modem-control
 * and serial-info ioctls, which a pseudo-terminal refuses with ENOTTY on current kernels. For a pty only, this
 * library answers those ioctls: TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC keep the modem lines per descriptor, and
 * TIOCGSERIAL/TIOCSSERIAL report and accept a plain serial_struct. Every other call goes to the real ioctl.
 * Build: gcc -shared -fPIC -O2 -o stubs/minit400/ptyshim.so stubs/minit400/ptyshim.c -ldl (run-tests.sh does it). */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/stat.h>
#include <sys/sysmacros.h>
#include <linux/serial.h>

static int modem_lines[1024];

static int is_pty(int fd)
{
    struct stat st;
    /* Unix98 pty slaves have majors 136..143, the pty master (/dev/ptmx) is 5:2. */
    return fstat(fd, &st) == 0 && S_ISCHR(st.st_mode)
        && ((major(st.st_rdev) >= 136 && major(st.st_rdev) <= 143) || (major(st.st_rdev) == 5 && minor(st.st_rdev) == 2));
}

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list args;
    va_start(args, request);
    void *arg = va_arg(args, void *);
    va_end(args);
    if (!real_ioctl) real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    int error = errno;
    if (result != -1 || (error != ENOTTY && error != EINVAL) || fd < 0 || fd >= 1024 || !is_pty(fd))
    {
        errno = error;
        return result;
    }
    switch (request)
    {
        case TIOCMGET: *(int *)arg = modem_lines[fd]; return 0;
        case TIOCMSET: modem_lines[fd] = *(int *)arg; return 0;
        case TIOCMBIS: modem_lines[fd] |= *(int *)arg; return 0;
        case TIOCMBIC: modem_lines[fd] &= ~*(int *)arg; return 0;
        case TIOCGSERIAL:
            memset(arg, 0, sizeof(struct serial_struct));
            ((struct serial_struct *)arg)->baud_base = 115200;
            return 0;
        case TIOCSSERIAL: return 0;
    }
    errno = error;
    return -1;
}
