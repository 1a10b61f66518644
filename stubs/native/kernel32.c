/* Stand-in for the Windows DLL kernel32.dll, built as libkernel32.so for Mono.
   Only LocalFree (releases what the shell32 stand-in's CommandLineToArgvW
   allocated) and GetConsoleWindow (a fixed handle for Consolehelper). Mono maps
   kernel32.dll to itself, so X.CommLib.dll.config (in this folder) maps it here. */
#include <stdlib.h>

void *LocalFree(void *p) { free(p); return 0; }

void *GetConsoleWindow(void) { return (void *)0xC0DE; }
