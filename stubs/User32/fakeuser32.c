/* Stand-in for the Windows user32 window functions the softphone parts call (002 Win32API, 043
   NativeMethods), which Mono lacks. There are no top-level windows here: every search finds none,
   a window's title is empty, and showing or raising a window fails. Built by User32.targets with
   the machine's gcc as libfakeuser32.so; the parts' <assembly>.dll.config maps user32.dll to it. */
#include <stdint.h>

intptr_t FindWindow(const char *className, const char *windowName) { return 0; }
intptr_t FindWindowEx(intptr_t parent, intptr_t childAfter, const char *className, const char *windowName) { return 0; }

int GetWindowText(intptr_t window, char *text, int maxCount)
{
    if (text && maxCount > 0)
        text[0] = 0;
    return 0;
}

int ShowWindowAsync(intptr_t window, int command) { return 0; }
int SetForegroundWindow(intptr_t window) { return 0; }
