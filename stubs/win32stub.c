/* Stand-in for the few Windows gdi32/user32 entry points that DisplayControl and Program import,
 * for running the viewer under Mono on X11. MacVnc.exe.config maps gdi32.dll and user32.dll here.
 * Blits draw with libgdiplus (the HDC Mono hands out is its GpGraphics), cursors are made with
 * libXcursor, and key state comes from the X display. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xcursor/Xcursor.h>

typedef struct { int w, h; uint32_t *bits; } Obj;   /* a top-down 32-bit DIB */
typedef struct { Obj *sel; } Dc;                    /* a memory DC and the DIB selected into it */
typedef struct { int fIcon, xHotspot, yHotspot; Obj *hbmMask, *hbmColor; } IconInfo;

/* libgdiplus ships no headers */
extern int GdipGetDC(void *g, void **hdc);
extern int GdipReleaseDC(void *g, void *hdc);
extern int GdipCreateBitmapFromScan0(int w, int h, int stride, int format, void *scan0, void **bmp);
extern int GdipDisposeImage(void *img);
extern int GdipDrawImageRectRectI(void *g, void *img, int dx, int dy, int dw, int dh, int sx, int sy,
                                  int sw, int sh, int unit, void *attrs, void *cb, void *data);
extern int GdipGetCompositingMode(void *g, int *mode);
extern int GdipSetCompositingMode(void *g, int mode);
extern int GdipGetImageWidth(void *img, unsigned *w);
extern int GdipGetImageHeight(void *img, unsigned *h);
extern int GdipBitmapGetPixel(void *bmp, int x, int y, uint32_t *argb);

enum { PixelFormat32bppRGB = 0x22009, UnitPixel = 2, SourceCopy = 1, HALFTONE = 4 };

static Display *dpy;
static Display *X(void) { if (!dpy) dpy = XOpenDisplay(NULL); return dpy; }

static void *stretchHdc;
static int stretchMode;

void *CreateCompatibleDC(void *hdc) { return calloc(1, sizeof(Dc)); }
int DeleteDC(void *hdc) { free(hdc); return 1; }

void *SelectObject(void *hdc, void *obj) {
    Dc *dc = hdc; Obj *old = dc->sel;
    dc->sel = obj;
    return old;
}

static Obj *NewDib(int w, int h) {
    Obj *o = calloc(1, sizeof(Obj));
    o->w = w; o->h = h;
    o->bits = calloc((size_t)w * h, 4);
    return o;
}

int DeleteObject(void *obj) {
    Obj *o = obj;
    if (!o) return 0;
    free(o->bits); free(o);
    return 1;
}

typedef struct { int biSize, biWidth, biHeight; short biPlanes, biBitCount; } BitmapInfoHeader;

void *CreateDIBSection(void *hdc, BitmapInfoHeader *bi, unsigned usage, void **bits, void *section,
                       unsigned offset) {
    Obj *o = NewDib(bi->biWidth, abs(bi->biHeight));
    *bits = o->bits;
    return o;
}

int SetStretchBltMode(void *hdc, int mode) { int old = stretchMode; stretchHdc = hdc; stretchMode = mode; return old; }
int SetBrushOrgEx(void *hdc, int x, int y, void *prev) { return 1; }

int StretchBlt(void *hdc, int x, int y, int w, int h, void *src, int sx, int sy, int sw, int sh, int rop) {
    Obj *dib = ((Dc *)src)->sel;
    void *g = hdc, *bmp = NULL;
    uint32_t *bits, *near = NULL;
    int comp, ok, i, j, bw, bh;
    if (!dib) return 0;
    bits = dib->bits; bw = dib->w; bh = dib->h;
    /* libgdiplus smooths every scaled draw, so any mode but HALFTONE picks the nearest pixels here */
    if (!(hdc == stretchHdc && stretchMode == HALFTONE) && (w != sw || h != sh)) {
        bits = near = malloc((size_t)w * h * 4);
        for (j = 0; j < h; j++)
            for (i = 0; i < w; i++) near[j * w + i] = dib->bits[(sy + j * sh / h) * dib->w + sx + i * sw / w];
        bw = sw = w; bh = sh = h; sx = sy = 0;
    }
    if (GdipCreateBitmapFromScan0(bw, bh, bw * 4, PixelFormat32bppRGB, bits, &bmp)) {
        free(near);
        return 0;
    }
    GdipReleaseDC(g, hdc);
    GdipGetCompositingMode(g, &comp);
    /* The DIB's top byte is zero; SourceCopy keeps it from blending onto what is on screen. */
    GdipSetCompositingMode(g, SourceCopy);
    ok = GdipDrawImageRectRectI(g, bmp, x, y, w, h, sx, sy, sw, sh, UnitPixel, NULL, NULL, NULL) == 0;
    GdipSetCompositingMode(g, comp);
    GdipGetDC(g, &hdc);
    GdipDisposeImage(bmp);
    free(near);
    return ok;
}

int BitBlt(void *hdc, int x, int y, int w, int h, void *src, int sx, int sy, int rop) {
    return StretchBlt(hdc, x, y, w, h, src, sx, sy, w, h, rop);
}

int SetProcessDPIAware(void) { return 1; }

int GetKeyboardState(unsigned char *state) {
    Window root, child; int rx, ry, wx, wy; unsigned mask = 0;
    int i;
    for (i = 0; i < 256; i++) state[i] = 0;
    if (X()) XQueryPointer(dpy, DefaultRootWindow(dpy), &root, &child, &rx, &ry, &wx, &wy, &mask);
    if (mask & ShiftMask) state[0x10] = state[0xA0] = 0x80;
    if (mask & ControlMask) state[0x11] = state[0xA2] = 0x80;
    if (mask & Mod1Mask) state[0x12] = state[0xA4] = 0x80;
    if (mask & LockMask) state[0x14] = 0x01;
    return 1;
}

/* A US layout: the unshifted and shifted character of each OEM key, 0xBA-0xC0 and 0xDB-0xDE. */
static const char Oem1[] = ";=,-./`", Oem1S[] = ":+<_>?~", Oem2[] = "[\\]'", Oem2S[] = "{|}\"";
static const char Digits[] = ")!@#$%^&*(";

int ToUnicode(unsigned vk, unsigned scan, const unsigned char *state, uint16_t *buf, int cch, unsigned flags) {
    int shift = (state[0x10] & 0x80) != 0, caps = (state[0x14] & 1) != 0;
    int c = 0;
    if (vk >= 'A' && vk <= 'Z') c = (shift ^ caps) ? (int)vk : (int)vk + 32;
    else if (vk >= '0' && vk <= '9') c = shift ? Digits[vk - '0'] : (int)vk;
    else if (vk == ' ') c = ' ';
    else if (vk >= 0xBA && vk <= 0xC0) c = shift ? Oem1S[vk - 0xBA] : Oem1[vk - 0xBA];
    else if (vk >= 0xDB && vk <= 0xDE) c = shift ? Oem2S[vk - 0xDB] : Oem2[vk - 0xDB];
    if (!c || cch < 1) return 0;
    buf[0] = (uint16_t)c;
    return 1;
}

/* Mono's Bitmap.GetHicon hands out a libgdiplus bitmap: its pixels become the colour DIB. */
int GetIconInfo(void *icon, IconInfo *info) {
    unsigned w = 0, h = 0, x, y;
    Obj *o;
    if (GdipGetImageWidth(icon, &w) || GdipGetImageHeight(icon, &h)) return 0;
    o = NewDib(w, h);
    for (y = 0; y < h; y++)
        for (x = 0; x < w; x++) GdipBitmapGetPixel(icon, x, y, &o->bits[y * w + x]);
    info->fIcon = 1; info->xHotspot = w / 2; info->yHotspot = h / 2;
    info->hbmMask = NULL; info->hbmColor = o;
    return 1;
}

int DestroyIcon(void *icon) { return GdipDisposeImage(icon) == 0; }

/* Mono's new Cursor(IntPtr) takes the handle as an X cursor id. */
void *CreateIconIndirect(IconInfo *info) {
    Obj *o = info->hbmColor;
    XcursorImage *img;
    Cursor cur;
    int i;
    if (!o || !X()) return NULL;
    img = XcursorImageCreate(o->w, o->h);
    img->xhot = info->xHotspot; img->yhot = info->yHotspot;
    for (i = 0; i < o->w * o->h; i++) {
        uint32_t p = o->bits[i], a = p >> 24;
        /* Xcursor wants premultiplied alpha */
        img->pixels[i] = (a << 24) | (((p >> 16 & 0xFF) * a / 255) << 16) | (((p >> 8 & 0xFF) * a / 255) << 8)
                         | ((p & 0xFF) * a / 255);
    }
    cur = XcursorImageLoadCursor(dpy, img);
    XcursorImageDestroy(img);
    XFlush(dpy);
    return (void *)cur;
}

int DestroyCursor(void *cursor) {
    if (!X()) return 0;
    XFreeCursor(dpy, (Cursor)cursor);
    XFlush(dpy);
    return 1;
}
