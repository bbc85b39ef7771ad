/* Stand-in for dwmapi.dll (Capture.App ScreenCapture): there is no desktop compositor here, so
   DwmGetWindowAttribute fails (E_FAIL) and the caller keeps GetWindowRect and treats the window as not cloaked.
   Build: gcc -shared -fPIC -o libdwmapi.dll.so *.c */
#include <stdint.h>

int32_t DwmGetWindowAttribute(intptr_t hwnd, uint32_t attribute, void *value, uint32_t size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return (int32_t)0x80004005;
}
