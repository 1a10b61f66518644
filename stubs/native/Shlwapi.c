/* Stand-in for the Windows DLL Shlwapi.dll, built as libShlwapi.so for Mono.
   Only StrFormatByteSize, called by X.CommLib's FileSize.GetFormatSize. */
#include <stdio.h>

/* Windows' text for a byte count: "N bytes" under 1024, else three significant
   digits, truncated, in the smallest unit (KB..EB) that keeps the number under
   1000: "1.00 KB", "1.50 KB", "98.0 KB", "998 KB", then "0.97 MB" for 1000 KB.
   The text is written as a byte string (Mono marshals CharSet.Auto as UTF-8 here)
   and the buffer is returned. */
char *StrFormatByteSize(long long size, char *buf, int n)
{
    int k = 0;
    long long h;
    if (!buf || n <= 0) return 0;
    if (size < 1024) { snprintf(buf, n, "%lld bytes", size); return buf; }
    while (k < 5 && size >= 1000LL << 10 * (k + 1)) k++;
    h = (long long)((__int128)size * 100 >> 10 * (k + 1)); /* hundredths of the unit */
    if (h < 1000) snprintf(buf, n, "%lld.%02lld %cB", h / 100, h % 100, "KMGTPE"[k]);
    else if (h < 10000) snprintf(buf, n, "%lld.%lld %cB", h / 100, h / 10 % 10, "KMGTPE"[k]);
    else snprintf(buf, n, "%lld %cB", h / 100, "KMGTPE"[k]);
    return buf;
}
