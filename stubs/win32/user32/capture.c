/* Stand-in for the user32.dll functions of the capture modes (Capture.App ScreenCapture, ScrollCaptureSession):
   EnumWindows, IsWindowVisible, GetWindowLongW (GWL_EXSTYLE), GetWindowTextW, GetWindowThreadProcessId,
   GetWindowRect, GetForegroundWindow, MonitorFromPoint and mouse_event (wheel only).
   Answered from the X server (DISPLAY): an HWND is a top-level X window (a child of the root window),
   front first as in the stacking order; the title is _NET_WM_NAME or WM_NAME, the process _NET_WM_PID (else the X-Resource answer, steps.c);
   an override-redirect window (menu, tooltip) counts as WS_EX_TOOLWINDOW | WS_EX_TOPMOST. The foreground
   window is the one that holds the input focus (the one under the pointer when the focus follows it).
   The wheel is sent with XTest. libX11.so.6 and libXtst.so.6 are loaded at run time (no headers needed).
   There is one monitor. Build: gcc -shared -fPIC -o libuser32.dll.so *.c */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "../wide.h"

typedef unsigned long XID;
typedef struct { int x, y, width, height, border_width, depth; void *visual; XID root; int c_class, bit_gravity,
    win_gravity, backing_store; unsigned long backing_planes, backing_pixel; int save_under; XID colormap;
    int map_installed, map_state; long all_event_masks, your_event_mask, do_not_propagate_mask;
    int override_redirect; void *screen; } XWindowAttributes;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(intptr_t hwnd, intptr_t lparam);

static struct {
    void *(*OpenDisplay)(const char *);
    XID (*DefaultRootWindow)(void *);
    int (*QueryTree)(void *, XID, XID *, XID *, XID **, unsigned *);
    int (*GetWindowAttributes)(void *, XID, XWindowAttributes *);
    int (*TranslateCoordinates)(void *, XID, XID, int, int, int *, int *, XID *);
    XID (*InternAtom)(void *, const char *, int);
    int (*GetWindowProperty)(void *, XID, XID, long, long, int, XID, XID *, int *, unsigned long *, unsigned long *, unsigned char **);
    int (*GetInputFocus)(void *, XID *, int *);
    int (*QueryPointer)(void *, XID, XID *, XID *, int *, int *, int *, int *, unsigned *);
    int (*Free)(void *);
    int (*Sync)(void *, int);
    int (*Flush)(void *);
    void *(*SetErrorHandler)(void *);
    int (*FakeButtonEvent)(void *, unsigned, int, unsigned long);
} x;
static void *dpy;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int quiet(void *d, void *e) { (void)d; (void)e; return 0; }

/* Opens the display once; every call runs under the lock with X errors (a window gone meanwhile) ignored. */
static void *prev_handler;
static int enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) {
        void *l = dlopen("libX11.so.6", RTLD_NOW), *t = dlopen("libXtst.so.6", RTLD_NOW);
        if (!l) { pthread_mutex_unlock(&lock); return 0; }
#define S(f) *(void **)&x.f = dlsym(l, "X" #f)
        S(OpenDisplay); S(DefaultRootWindow); S(QueryTree); S(GetWindowAttributes); S(TranslateCoordinates);
        S(InternAtom); S(GetWindowProperty); S(GetInputFocus); S(QueryPointer); S(Free); S(Sync); S(Flush);
        S(SetErrorHandler);
        if (t) *(void **)&x.FakeButtonEvent = dlsym(t, "XTestFakeButtonEvent");
        dpy = x.OpenDisplay(NULL);
        if (!dpy) { pthread_mutex_unlock(&lock); return 0; }
    }
    prev_handler = x.SetErrorHandler((void *)quiet);
    return 1;
}

static void leave(void)
{
    x.Sync(dpy, 0);
    x.SetErrorHandler(prev_handler);
    pthread_mutex_unlock(&lock);
}

/* The top-level windows, bottom first (X stacking order); free with XFree. */
static unsigned top_levels(XID **list)
{
    XID r, p;
    unsigned n = 0;
    *list = NULL;
    x.QueryTree(dpy, x.DefaultRootWindow(dpy), &r, &p, list, &n);
    return n;
}

static int attributes(intptr_t hwnd, XWindowAttributes *a)
{
    memset(a, 0, sizeof *a);
    return x.GetWindowAttributes(dpy, (XID)hwnd, a) != 0;
}

static unsigned char *property(intptr_t hwnd, const char *name, unsigned long *count)
{
    XID type;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (x.GetWindowProperty(dpy, (XID)hwnd, x.InternAtom(dpy, name, 0), 0, 1024, 0, 0 /* AnyPropertyType */,
            &type, &format, count, &after, &data) != 0 || !data) return NULL;
    return data;
}

int EnumWindows(WNDENUMPROC proc, intptr_t lparam)
{
    if (!enter()) return 0;
    XID *list;
    unsigned n = top_levels(&list);
    XID *copy = malloc((n ? n : 1) * sizeof *copy);
    if (n) memcpy(copy, list, n * sizeof *copy);
    if (list) x.Free(list);
    leave();
    /* The callback runs outside the lock: it calls back into the functions below. */
    for (unsigned i = n; i-- > 0;)
        if (!proc((intptr_t)copy[i], lparam)) break;
    free(copy);
    return 1;
}

int IsWindowVisible(intptr_t hwnd)
{
    XWindowAttributes a;
    if (!enter()) return 0;
    int r = attributes(hwnd, &a) && a.map_state == 2 /* IsViewable */;
    leave();
    return r;
}

int32_t GetWindowLongW(intptr_t hwnd, int index)
{
    XWindowAttributes a;
    if (index != -20 /* GWL_EXSTYLE */ || !enter()) return 0;
    int32_t r = attributes(hwnd, &a) && a.override_redirect ? 0x88 /* WS_EX_TOOLWINDOW | WS_EX_TOPMOST */ : 0;
    leave();
    return r;
}

int GetWindowTextW(intptr_t hwnd, uint16_t *text, int max)
{
    if (max <= 0 || !enter()) return 0;
    unsigned long n;
    unsigned char *s = property(hwnd, "_NET_WM_NAME", &n);
    if (!s) s = property(hwnd, "WM_NAME", &n);
    uint16_t wide[1024];
    int len = 0;
    if (s && n < 1024 && to_utf16((const char *)s, wide, 1024))
        for (; wide[len] && len < max - 1; len++) text[len] = wide[len];
    text[len] = 0;
    if (s) x.Free(s);
    leave();
    return len;
}

uint32_t x_client_pid(void *display, unsigned long window);

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    if (!enter()) return 0;
    unsigned long n;
    unsigned char *v = property(hwnd, "_NET_WM_PID", &n);
    uint32_t r = v && n > 0 ? (uint32_t)*(unsigned long *)v : x_client_pid(dpy, (XID)hwnd);
    if (v) x.Free(v);
    leave();
    if (pid) *pid = r;
    return r;
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    XWindowAttributes a;
    XID child;
    int left = 0, top = 0;
    if (!enter()) return 0;
    int r = attributes(hwnd, &a) && x.TranslateCoordinates(dpy, (XID)hwnd, a.root, 0, 0, &left, &top, &child);
    leave();
    if (!r) return 0;
    rect->left = left - a.border_width; rect->top = top - a.border_width;
    rect->right = left + a.width + a.border_width; rect->bottom = top + a.height + a.border_width;
    return 1;
}

/* The top-level window that holds w (w itself when it is one). */
static XID top_level_of(XID w)
{
    XID root = x.DefaultRootWindow(dpy), r, parent, *children;
    unsigned n;
    while (w > 1 && w != root) {
        children = NULL;
        if (!x.QueryTree(dpy, w, &r, &parent, &children, &n)) return 0;
        if (children) x.Free(children);
        if (parent == root) return w;
        w = parent;
    }
    return 0;
}

intptr_t GetForegroundWindow(void)
{
    if (!enter()) return 0;
    XID focus = 0, r, child = 0;
    int revert, rx, ry, wx, wy;
    unsigned mask;
    x.GetInputFocus(dpy, &focus, &revert);
    if (focus == 1 /* PointerRoot */ && x.QueryPointer(dpy, x.DefaultRootWindow(dpy), &r, &child, &rx, &ry, &wx, &wy, &mask))
        focus = child;
    XID w = top_level_of(focus);
    leave();
    return (intptr_t)w;
}

intptr_t MonitorFromPoint(int64_t pt, uint32_t flags)
{
    (void)pt; (void)flags;
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    (void)dx; (void)dy; (void)extra;
    if (!(flags & 0x0800) /* MOUSEEVENTF_WHEEL */ || !enter()) return;
    if (x.FakeButtonEvent)
        for (int i = 0; i < abs(data) / 120; i++) {
            x.FakeButtonEvent(dpy, data > 0 ? 4 : 5, 1, 0);
            x.FakeButtonEvent(dpy, data > 0 ? 4 : 5, 0, 0);
        }
    x.Flush(dpy);
    leave();
}
