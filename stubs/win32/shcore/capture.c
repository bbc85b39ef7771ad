/* Stand-in for shcore.dll (Capture.App ScreenCapture): GetDpiForMonitor answers 96 DPI (scale 1) for every monitor,
   as the X server here has no per-monitor scale. Build: gcc -shared -fPIC -o libshcore.dll.so *.c */
#include <stdint.h>

int32_t GetDpiForMonitor(intptr_t monitor, int type, uint32_t *dpiX, uint32_t *dpiY)
{
    (void)monitor; (void)type;
    *dpiX = *dpiY = 96;
    return 0;
}
