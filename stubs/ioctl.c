/* 给雕刻机替身用的 LD_PRELOAD 库（stand-in helper）：伪终端没有调制解调器线，TIOCM* 会答 ENOTTY，
   Mono 的 SerialPort.Open 因此失败。这里把这几个调用当作成功（TIOCMGET 答 0 根线），其余照常。 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long req, ...)
{
    static int (*zhen)(int, unsigned long, void *);
    va_list ap;
    va_start(ap, req);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!zhen)
        zhen = dlsym(RTLD_NEXT, "ioctl");
    int r = zhen(fd, req, arg);
    if (r < 0 && errno == ENOTTY && (req == TIOCMGET || req == TIOCMSET || req == TIOCMBIS || req == TIOCMBIC)) {
        if (req == TIOCMGET)
            *(int *)arg = 0;
        return 0;
    }
    return r;
}
