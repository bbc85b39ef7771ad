/* Stand-in for oleacc.dll (Capture.App UiAccess, step recording): there is no accessibility service here, so
   AccessibleObjectFromPoint finds no element (E_FAIL) and a step is described from its click alone.
   Build: gcc -shared -fPIC -o liboleacc.dll.so *.c */
#include <stdint.h>

typedef struct { int32_t x, y; } POINT;

int32_t AccessibleObjectFromPoint(POINT pt, void **acc, uint16_t *child /* VARIANT: vt first */)
{
    (void)pt;
    *acc = 0;
    *child = 0; /* VT_EMPTY */
    return (int32_t)0x80004005;
}
