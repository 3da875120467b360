/* Stand-in for Windows' own user32.dll and dwmapi.dll, which the launcher calls and which
   do not exist outside Windows. Built twice, as libuser32.so and libdwmapi.so, into the
   launcher's output folder, where Mono looks for user32.dll and dwmapi.dll. There is no
   Windows desktop here: each call does what Windows does when it has nothing to change. */
#include <stdint.h>

/* user32: the process is already as DPI-aware as it can be. */
int SetProcessDPIAware(void) { return 1; }

/* user32: no window holds the mouse capture, so releasing it succeeds. */
int ReleaseCapture(void) { return 1; }

/* user32: no Windows message loop runs here to handle the message. */
intptr_t SendMessage(void *window, int message, intptr_t wParam, intptr_t lParam) { return 0; }

/* dwmapi: the attribute is unknown, as on Windows before it had it: E_INVALIDARG. */
int DwmSetWindowAttribute(void *window, int attribute, int *value, int size) { return (int) 0x80070057; }
