/* Stand-in for the Windows DLL gdi32.dll, built as libgdi32.so for Mono.
   Only AddFontResource, called by X.CommLib's FontHelper. Mono's own config maps
   gdi32.dll to libgdiplus, so X.CommLib.dll.config (in this folder) maps it here. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Number of fonts in a TrueType/OpenType file or collection, 0 if it is none. */
static int fonts(const char *path)
{
    unsigned char b[12];
    int n = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    if (fread(b, 1, 12, f) == 12) {
        if (!memcmp(b, "\0\1\0\0", 4) || !memcmp(b, "OTTO", 4) || !memcmp(b, "true", 4)) n = 1;
        else if (!memcmp(b, "ttcf", 4)) n = b[8] << 24 | b[9] << 16 | b[10] << 8 | b[11];
    }
    fclose(f);
    return n;
}

/* Like Windows: the number of fonts added from the file; a bare file name that is
   not found as given is looked up in the Windows fonts folder, %windir%/Fonts. */
int AddFontResource(const char *name)
{
    char p[4096];
    const char *w = getenv("windir");
    int n;
    if (!name) return 0;
    n = fonts(name);
    if (!n && w && !strpbrk(name, "/\\")) {
        snprintf(p, sizeof p, "%s/Fonts/%s", w, name);
        n = fonts(p);
    }
    return n;
}
