/*
 * Stand-in for the display and sound card, which this machine lacks (and mpv's "gpu" output refuses a
 * software renderer). It is loaded by .NET for "libmpv-2.dll" in the tests and defines only
 * mpv_set_option_string: when asked to set "vo", it sets "ao" and "vo" to mpv's "null" outputs. Every
 * call goes on to Debian's libmpv, and all other functions resolve to libmpv through this library's
 * dependency on it, so the real libmpv does all the work: opening, demuxing, decoding, tracks, seeking.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <string.h>

typedef struct mpv_handle mpv_handle;
typedef int (*set_option_string_fn)(mpv_handle *ctx, const char *name, const char *data);

int mpv_set_option_string(mpv_handle *ctx, const char *name, const char *data)
{
    static set_option_string_fn next;
    if (!next)
        next = (set_option_string_fn)dlsym(RTLD_NEXT, "mpv_set_option_string");
    if (strcmp(name, "vo") == 0) {
        next(ctx, "ao", "null");
        return next(ctx, "vo", "null");
    }
    return next(ctx, name, data);
}
