/* Stand-in for the Windows DLL shell32.dll, built as libshell32.so for Mono.
   Only CommandLineToArgvW, called by X.CommLib's CommandLineArgParser.SplitArgs.
   Strings are UTF-16. The result is one malloc'd block (argv pointers, a null
   one, then the strings) that the kernel32 stand-in's LocalFree frees. */
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef unsigned short wc;

/* UTF-8 to UTF-16, returns the number of units written. */
static int utf16(const unsigned char *s, wc *d)
{
    wc *d0 = d;
    while (*s) {
        unsigned c = *s++;
        int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (k) c &= 0x3F >> k;
        while (k-- > 0 && (*s & 0xC0) == 0x80) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; *d++ = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
        *d++ = c;
    }
    return d - d0;
}

/* The running program's path: under mono the managed .exe/.dll it runs (the
   first such argument of the process), else the executable itself. */
static void self_path(char *p)
{
    char b[16384];
    char *a;
    size_t n = 0, l;
    ssize_t r;
    FILE *f = fopen("/proc/self/cmdline", "rb");
    if (f) { n = fread(b, 1, sizeof b - 1, f); fclose(f); }
    b[n] = 0;
    for (a = b; a < b + n; a += l + 1) {
        l = strlen(a);
        if (l > 4 && (!strcasecmp(a + l - 4, ".exe") || !strcasecmp(a + l - 4, ".dll"))) {
            if (!realpath(a, p)) snprintf(p, PATH_MAX, "%s", a);
            return;
        }
    }
    r = readlink("/proc/self/exe", p, PATH_MAX - 1);
    p[r > 0 ? r : 0] = 0;
}

/* Windows' rules: blanks (space, tab) separate; the first argument, the program,
   ends at the next blank or, if it starts with a quote, at the next quote, with
   no escapes. Then: 2n backslashes before a quote give n and the quote toggles
   quoting; 2n+1 give n and a literal quote; other backslashes are kept; in a run
   of quotes every third one is a literal quote. An empty line gives the path of
   the running program. */
wc **CommandLineToArgvW(const wc *s, int *argc)
{
    char path[PATH_MAX];
    wc line[PATH_MAX + 3];
    size_t len = 0, max;
    int n = 0, qc = 0, bc = 0;
    wc **v, *d;
    if (!argc) return 0;
    if (!s || !*s) {
        int l;
        self_path(path);
        l = utf16((const unsigned char *)path, line + 1);
        line[0] = line[l + 1] = '"';
        line[l + 2] = 0;
        s = line;
    }
    while (s[len]) len++;
    max = len / 2 + 3;
    v = malloc(max * sizeof *v + (len + 2) * sizeof(wc));
    if (!v) return 0;
    d = (wc *)(v + max);
    v[n++] = d;
    if (*s == '"') {
        for (s++; *s && *s != '"';) *d++ = *s++;
        if (*s) s++;
    } else {
        while (*s && *s != ' ' && *s != '\t') *d++ = *s++;
    }
    *d++ = 0;
    while (*s == ' ' || *s == '\t') s++;
    if (*s) v[n++] = d;
    while (*s) {
        if ((*s == ' ' || *s == '\t') && !qc) {
            *d++ = 0;
            bc = 0;
            while (*s == ' ' || *s == '\t') s++;
            if (*s) v[n++] = d;
        } else if (*s == '\\') {
            *d++ = *s++;
            bc++;
        } else if (*s == '"') {
            if (bc & 1) { d -= bc / 2 + 1; *d++ = '"'; }
            else { d -= bc / 2; qc++; }
            s++;
            bc = 0;
            for (; *s == '"'; s++)
                if (++qc == 3) { *d++ = '"'; qc = 0; }
            if (qc == 2) qc = 0;
        } else {
            *d++ = *s++;
            bc = 0;
        }
    }
    *d = 0;
    v[n] = 0;
    *argc = n;
    return v;
}
