/* Stand-in for the Windows version: an LD_PRELOAD library for running the tool under Mono.
 * Mono takes Environment.OSVersion from uname(); this uname() reports the release named in
 * the environment variable OSVERSION (6.1.7601 is Windows 7, 10.0.19045 is Windows 10)
 * and leaves every other field as the system gives it. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    int (*real_uname)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int ret = real_uname(buf);
    const char *release = getenv("OSVERSION");
    if (ret == 0 && release != NULL)
    {
        strncpy(buf->release, release, sizeof(buf->release) - 1);
        buf->release[sizeof(buf->release) - 1] = '\0';
    }
    return ret;
}
