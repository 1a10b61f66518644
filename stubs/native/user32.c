/* Stand-in for the Windows DLL user32.dll, built as libuser32.so for Mono.
   ShowWindow / IsWindowVisible keep the console window's shown state (visible at
   start) for Consolehelper; SendMessage (FontHelper's WM_FONTCHANGE broadcast)
   has no other window to reach and returns 0. */
#include <stdint.h>

static int shown = 1;

/* Like Windows: nonzero if the window was visible before; SW_HIDE (0) hides,
   every other command shows. A null window is no window. */
int ShowWindow(void *hwnd, int cmd)
{
    int was = shown;
    if (!hwnd) return 0;
    shown = cmd != 0;
    return was;
}

int IsWindowVisible(void *hwnd) { return hwnd && shown; }

intptr_t SendMessage(void *hwnd, unsigned msg, intptr_t w, intptr_t l) { return 0; }
