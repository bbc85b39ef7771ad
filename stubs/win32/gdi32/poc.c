/* Stand-in for gdi32.dll on Linux, for capture-poc: memory DCs, 32-bit top-down DIB sections and a
   BitBlt from the screen DC that paints a fixed test picture (a desktop-like gradient with window-like
   panels; alpha 0 as on a real screen) in screen coordinates. */
#include <stdint.h>
#include <stdlib.h>

typedef struct { uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount; uint32_t biCompression, biSizeImage;
                 int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant; } BITMAPINFOHEADER;
typedef struct { int32_t width, height; uint32_t *bits; } Bitmap;
typedef struct { Bitmap *selected; } Dc;

intptr_t CreateCompatibleDC(intptr_t hdc) { (void)hdc; return (intptr_t)calloc(1, sizeof(Dc)); }
int DeleteDC(intptr_t hdc) { free((Dc *)hdc); return 1; }
int GdiFlush(void) { return 1; }

intptr_t CreateDIBSection(intptr_t hdc, const BITMAPINFOHEADER *bi, uint32_t usage, void **bits, intptr_t section, uint32_t offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    int32_t h = bi->biHeight < 0 ? -bi->biHeight : bi->biHeight;
    Bitmap *b = malloc(sizeof *b);
    if (!b || bi->biBitCount != 32 || bi->biWidth <= 0 || !(b->bits = calloc((size_t)bi->biWidth * h, 4))) { free(b); *bits = 0; return 0; }
    b->width = bi->biWidth; b->height = h;
    *bits = b->bits;
    return (intptr_t)b;
}

int DeleteObject(intptr_t h)
{
    Bitmap *b = (Bitmap *)h;
    if (b) free(b->bits);
    free(b);
    return 1;
}

intptr_t SelectObject(intptr_t hdc, intptr_t h)
{
    Dc *dc = (Dc *)hdc;
    Bitmap *prev = dc->selected;
    dc->selected = (Bitmap *)h;
    return (intptr_t)prev;
}

/* The "screen" at (x, y): a blue-grey gradient, two light panels with title bars, and a grid every 64 px. */
static uint32_t screen(int x, int y)
{
    if ((x >= 200 && x < 1100 && y >= 150 && y < 750) || (x >= 900 && x < 1700 && y >= 400 && y < 950))
        return (y >= 150 && y < 182) || (y >= 400 && y < 432 && x >= 1100) ? 0x003050A0u : 0x00F4F4F4u;
    if (x % 64 == 0 || y % 64 == 0) return 0x00406080u;
    return (uint32_t)(0x30 + y * 0x50 / 1080) << 16 | (uint32_t)(0x50 + y * 0x40 / 1080) << 8 | (uint32_t)(0x70 + x * 0x60 / 1920);
}

int BitBlt(intptr_t hdc, int x, int y, int cx, int cy, intptr_t src, int x1, int y1, uint32_t rop)
{
    (void)src; (void)rop;
    Bitmap *b = ((Dc *)hdc)->selected;
    if (!b) return 0;
    for (int j = 0; j < cy && y + j < b->height; j++)
        for (int i = 0; i < cx && x + i < b->width; i++)
            b->bits[(size_t)(y + j) * b->width + x + i] = screen(x1 + i, y1 + j);
    return 1;
}
