/*
 * Stand-in for the two kernel32.dll functions the launcher calls, for running it under Mono on
 * Linux (Mono maps "kernel32.dll" to itself, which has neither). Built into an untracked shared
 * library by the README's build command and loaded with LD_PRELOAD.
 *   GetLongPathNameW - LauncherPaths.LongPath: Linux has no short names, so the long form of an
 *                      existing path is the path itself.
 *   CreateHardLinkW  - Stager.LinkOrCopy: a real hard link.
 * Strings arrive as UTF-16 (CharSet.Unicode), with the launcher's backslashes as separators.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>
#include <unistd.h>

/* UTF-16 to a UTF-8 path, '\' turned into '/'. The caller frees the result. */
static char *to_path(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *o = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return s;
}

/* Returns the length copied without the terminator, the size needed (with it) when the buffer is
 * too small, or 0 when the path does not exist. */
uint32_t GetLongPathNameW(const uint16_t *shortPath, uint16_t *longPath, uint32_t bufferLength)
{
    if (!shortPath) return 0;
    char *p = to_path(shortPath);
    struct stat st;
    int exists = p && stat(p, &st) == 0;
    free(p);
    if (!exists) return 0;
    uint32_t n = 0;
    while (shortPath[n]) n++;
    if (!longPath || n + 1 > bufferLength) return n + 1;
    for (uint32_t i = 0; i <= n; i++) longPath[i] = shortPath[i];
    return n;
}

int CreateHardLinkW(const uint16_t *fileName, const uint16_t *existingFileName, void *securityAttributes)
{
    (void)securityAttributes;
    if (!fileName || !existingFileName) return 0;
    char *to = to_path(fileName), *from = to_path(existingFileName);
    int ok = to && from && link(from, to) == 0;
    free(to);
    free(from);
    return ok;
}
