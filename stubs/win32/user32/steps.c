/* Stand-in for the user32.dll functions of the step recorder (Capture.App StepRecorder): SetWindowsHookExW
   (WH_MOUSE_LL only), UnhookWindowsHookEx, CallNextHookEx, TranslateMessage, DispatchMessageW,
   GetDoubleClickTime, GetSystemMetrics (the double-click rectangle only), WindowFromPoint, GetAncestor
   and GetClassNameW. Answered from the X server (DISPLAY); an HWND is an X window, as in capture.c.
   The low-level mouse hook records the server's button presses and releases (RECORD extension, from any
   client, xdotool's too) on a thread of its own, which posts each one to the installing thread's queue
   (PostThreadMessageW, poc.c); there, when the message loop hands it to DispatchMessageW, the hook procedure
   is called with an MSLLHOOKSTRUCT, so the procedure runs on the installing thread while it pumps messages.
   WM_QUIT ends that loop as usual. libX11.so.6 and libXtst.so.6 are loaded at run time (no headers needed).
   Build: gcc -shared -fPIC -o libuser32.dll.so *.c */
#include <dlfcn.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>
#include "../wide.h"

typedef unsigned long XID;
typedef struct { int32_t x, y; } POINT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { POINT pt; uint32_t mouseData, flags, time; uintptr_t extra; } MSLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);
/* libXtst's record types (X11/extensions/record.h). */
typedef struct { unsigned char first, last; } XRecordRange8;
typedef struct { unsigned short first, last; } XRecordRange16;
typedef struct { XRecordRange8 ext_major; XRecordRange16 ext_minor; } XRecordExtRange;
typedef struct { XRecordRange8 core_requests, core_replies; XRecordExtRange ext_requests, ext_replies;
    XRecordRange8 delivered_events, device_events, errors; int client_started, client_died; } XRecordRange;
typedef struct { XID id_base; unsigned long server_time, client_seq; int category, client_swapped;
    unsigned char *data; unsigned long data_len; } XRecordInterceptData;
typedef void (*XRecordInterceptProc)(char *closure, XRecordInterceptData *data);

#define WH_MOUSE_LL 14
#define WM_HOOK_INPUT 0x03FF /* private to this stand-in: a recorded button event for the hook */
#define BUTTON_PRESS 4
#define BUTTON_RELEASE 5

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam);
uint32_t x_client_pid(void *display, unsigned long window);

static struct {
    void *(*OpenDisplay)(const char *);
    int (*CloseDisplay)(void *);
    XID (*DefaultRootWindow)(void *);
    int (*DefaultScreen)(void *);
    XID (*GetSelectionOwner)(void *, XID);
    int (*ConnectionNumber)(void *);
    int (*Sync)(void *, int);
    int (*Flush)(void *);
    int (*Free)(void *);
    int (*QueryTree)(void *, XID, XID *, XID *, XID **, unsigned *);
    int (*TranslateCoordinates)(void *, XID, XID, int, int, int *, int *, XID *);
    XID (*InternAtom)(void *, const char *, int);
    int (*GetWindowProperty)(void *, XID, XID, long, long, int, XID, XID *, int *, unsigned long *, unsigned long *, unsigned char **);
    void *(*SetErrorHandler)(void *);
    XRecordRange *(*RecordAllocRange)(void);
    XID (*RecordCreateContext)(void *, int, XID *, int, XRecordRange **, int);
    int (*RecordEnableContextAsync)(void *, XID, XRecordInterceptProc, char *);
    void (*RecordProcessReplies)(void *);
    int (*RecordDisableContext)(void *, XID);
    int (*RecordFreeContext)(void *, XID);
    void (*RecordFreeData)(XRecordInterceptData *);
} x;
static int loaded;

static int load(void)
{
    if (loaded) return loaded > 0;
    void *l = dlopen("libX11.so.6", RTLD_NOW), *t = dlopen("libXtst.so.6", RTLD_NOW);
    loaded = l && t ? 1 : -1;
    if (loaded < 0) return 0;
#define S(f) *(void **)&x.f = dlsym(l, "X" #f)
#define R(f) *(void **)&x.f = dlsym(t, "X" #f)
    S(OpenDisplay); S(CloseDisplay); S(DefaultRootWindow); S(DefaultScreen); S(GetSelectionOwner); S(ConnectionNumber); S(Sync); S(Flush); S(Free);
    S(QueryTree); S(TranslateCoordinates); S(InternAtom); S(GetWindowProperty); S(SetErrorHandler);
    R(RecordAllocRange); R(RecordCreateContext); R(RecordEnableContextAsync); R(RecordProcessReplies);
    R(RecordDisableContext); R(RecordFreeContext); R(RecordFreeData);
    return 1;
}

/* ---- the low-level mouse hook ---- */

struct hook { HOOKPROC proc; uint32_t thread; void *control, *data; XID context; volatile int stop; pthread_t reader; };
static struct hook *hooks[8];
static pthread_mutex_t hooks_lock = PTHREAD_MUTEX_INITIALIZER;

/* A recorded device event (wire format): type, button, time at 4, root x/y at 20/22. */
static void on_record(char *closure, XRecordInterceptData *d)
{
    struct hook *h = (struct hook *)closure;
    if (d->category == 0 /* XRecordFromServer */ && d->data_len >= 8) {
        const unsigned char *e = d->data;
        int type = e[0] & 0x7f, button = e[1];
        int16_t rx, ry;
        memcpy(&rx, e + 20, 2); memcpy(&ry, e + 22, 2);
        uint32_t message = button == 1 ? 0x0201 : button == 3 ? 0x0204 : button == 2 ? 0x0207 : 0;
        if ((type == BUTTON_PRESS || type == BUTTON_RELEASE) && message)
            PostThreadMessageW(h->thread, WM_HOOK_INPUT, message + (type == BUTTON_RELEASE),
                (intptr_t)((uint64_t)(uint32_t)rx | (uint64_t)(uint32_t)ry << 32));
    }
    x.RecordFreeData(d);
}

static void *read_records(void *arg)
{
    struct hook *h = arg;
    struct pollfd p = { x.ConnectionNumber(h->data), POLLIN, 0 };
    while (!h->stop) {
        poll(&p, 1, 100);
        x.RecordProcessReplies(h->data);
    }
    return NULL;
}

intptr_t SetWindowsHookExW(int id, HOOKPROC proc, intptr_t module, uint32_t thread)
{
    (void)module; (void)thread;
    if (id != WH_MOUSE_LL || !load()) return 0;
    struct hook *h = calloc(1, sizeof *h);
    h->proc = proc;
    h->thread = (uint32_t)syscall(SYS_gettid);
    h->control = x.OpenDisplay(NULL);
    h->data = x.OpenDisplay(NULL);
    XID clients = 3 /* XRecordAllClients */;
    XRecordRange *range = x.RecordAllocRange();
    if (h->control && h->data && range) {
        range->device_events.first = BUTTON_PRESS;
        range->device_events.last = BUTTON_RELEASE;
        h->context = x.RecordCreateContext(h->control, 0, &clients, 1, &range, 1);
        x.Sync(h->control, 0);
    }
    if (range) x.Free(range);
    int slot = -1;
    pthread_mutex_lock(&hooks_lock);
    for (int i = 0; i < 8 && slot < 0; i++) if (!hooks[i]) slot = i;
    if (h->context && slot >= 0 && x.RecordEnableContextAsync(h->data, h->context, on_record, (char *)h)
            && pthread_create(&h->reader, NULL, read_records, h) == 0)
        hooks[slot] = h;
    else slot = -1;
    pthread_mutex_unlock(&hooks_lock);
    if (slot >= 0) return (intptr_t)h;
    if (h->data) x.CloseDisplay(h->data);
    if (h->control) x.CloseDisplay(h->control);
    free(h);
    return 0;
}

int UnhookWindowsHookEx(intptr_t handle)
{
    struct hook *h = NULL;
    pthread_mutex_lock(&hooks_lock);
    for (int i = 0; i < 8; i++) if (hooks[i] && (intptr_t)hooks[i] == handle) { h = hooks[i]; hooks[i] = NULL; }
    pthread_mutex_unlock(&hooks_lock);
    if (!h) return 0;
    x.RecordDisableContext(h->control, h->context);
    x.Sync(h->control, 0);
    h->stop = 1;
    pthread_join(h->reader, NULL);
    x.RecordFreeContext(h->control, h->context);
    x.CloseDisplay(h->data);
    x.CloseDisplay(h->control);
    free(h);
    return 1;
}

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam)
{
    (void)hook; (void)code; (void)wParam; (void)lParam;
    return 0;
}

int TranslateMessage(const MSG *msg) { (void)msg; return 0; }

/* A recorded button event goes to the hook procedure of this thread; other messages have no window here. */
intptr_t DispatchMessageW(const MSG *msg)
{
    if (msg->message != WM_HOOK_INPUT || msg->hwnd) return 0;
    uint32_t self = (uint32_t)syscall(SYS_gettid);
    HOOKPROC proc = NULL;
    pthread_mutex_lock(&hooks_lock);
    for (int i = 0; i < 8; i++) if (hooks[i] && hooks[i]->thread == self) proc = hooks[i]->proc;
    pthread_mutex_unlock(&hooks_lock);
    if (!proc) return 0;
    MSLLHOOKSTRUCT s = { { (int32_t)(uint32_t)msg->lParam, (int32_t)((uint64_t)msg->lParam >> 32) }, 0, 0, msg->time, 0 };
    proc(0 /* HC_ACTION */, (intptr_t)msg->wParam, (intptr_t)&s);
    return 0;
}

uint32_t GetDoubleClickTime(void) { return 500; }

int GetSystemMetrics(int index) { return index == 36 || index == 37 /* SM_CX/CYDOUBLECLK */ ? 4 : 0; }

/* ---- window queries ---- */

static void *dpy;
static void *prev_handler;
static pthread_mutex_t query_lock = PTHREAD_MUTEX_INITIALIZER;
static int quiet(void *d, void *e) { (void)d; (void)e; return 0; }

/* Every query runs under the lock on a connection of its own, with X errors (a window gone meanwhile) ignored. */
static int enter(void)
{
    pthread_mutex_lock(&query_lock);
    if ((dpy || (load() && (dpy = x.OpenDisplay(NULL))))) {
        prev_handler = x.SetErrorHandler((void *)quiet);
        return 1;
    }
    pthread_mutex_unlock(&query_lock);
    return 0;
}

static void leave(void)
{
    x.Sync(dpy, 0);
    x.SetErrorHandler(prev_handler);
    pthread_mutex_unlock(&query_lock);
}

/* The deepest window under the point. */
intptr_t WindowFromPoint(POINT pt)
{
    if (!enter()) return 0;
    XID root = x.DefaultRootWindow(dpy), w = root, child = 0;
    int cx, cy;
    while (x.TranslateCoordinates(dpy, root, w, pt.x, pt.y, &cx, &cy, &child) && child) w = child;
    leave();
    return w == root ? 0 : (intptr_t)w;
}

/* GA_PARENT (1): the parent; GA_ROOT (2) and GA_ROOTOWNER (3): the top-level window (a child of the root). */
intptr_t GetAncestor(intptr_t hwnd, uint32_t flags)
{
    if (!hwnd || !enter()) return 0;
    XID root = x.DefaultRootWindow(dpy), w = (XID)hwnd, r, parent = 0, *children;
    unsigned n;
    while (w != root) {
        children = NULL;
        if (!x.QueryTree(dpy, w, &r, &parent, &children, &n)) { w = 0; break; }
        if (children) x.Free(children);
        if (flags == 1 || parent == root) break;
        w = parent;
    }
    leave();
    return flags == 1 ? (intptr_t)(parent == root ? 0 : parent) : (intptr_t)(w == root ? 0 : w);
}

/* The class part of WM_CLASS ("" when the window has none); "Shell_TrayWnd", the notification area's class, for
   the system-tray manager's windows: the owner of _NET_SYSTEM_TRAY_S<screen> and the windows of its process. */
int GetClassNameW(intptr_t hwnd, uint16_t *name, int max)
{
    if (max <= 0 || !enter()) return 0;
    XID type;
    int format, len = 0;
    unsigned long n = 0, after;
    unsigned char *s = NULL;
    x.GetWindowProperty(dpy, (XID)hwnd, x.InternAtom(dpy, "WM_CLASS", 0), 0, 256, 0, 31 /* XA_STRING */,
        &type, &format, &n, &after, &s);
    char tray[32];
    snprintf(tray, sizeof tray, "_NET_SYSTEM_TRAY_S%d", x.DefaultScreen(dpy));
    XID owner = x.GetSelectionOwner(dpy, x.InternAtom(dpy, tray, 0));
    uint32_t pid = owner ? x_client_pid(dpy, owner) : 0;
    int is_tray = owner && ((XID)hwnd == owner || (pid && x_client_pid(dpy, (XID)hwnd) == pid));
    uint16_t wide[512];
    size_t first = s ? strnlen((char *)s, n) + 1 : 0;
    if ((is_tray || (s && first < n)) && to_utf16(is_tray ? "Shell_TrayWnd" : (char *)s + first, wide, 512))
        for (; wide[len] && len < max - 1; len++) name[len] = wide[len];
    name[len] = 0;
    if (s) x.Free(s);
    leave();
    return len;
}

/* The process of the X client that made the window (X-Resource extension, libXRes.so.1; 0 when unknown).
   capture.c's GetWindowThreadProcessId asks this when the window has no _NET_WM_PID (Mono's have none). */
typedef struct { XID client; unsigned mask; } XResClientIdSpec;
typedef struct { XResClientIdSpec spec; long length; void *value; } XResClientIdValue;

uint32_t x_client_pid(void *display, unsigned long window)
{
    static int (*query)(void *, long, XResClientIdSpec *, long *, XResClientIdValue **);
    static int (*pid_of)(XResClientIdValue *);
    static void (*destroy)(long, XResClientIdValue *);
    static int tried;
    if (!tried) {
        void *l = dlopen("libXRes.so.1", RTLD_NOW);
        tried = 1;
        if (l) {
            *(void **)&pid_of = dlsym(l, "XResGetClientPid");
            *(void **)&destroy = dlsym(l, "XResClientIdsDestroy");
            *(void **)&query = dlsym(l, "XResQueryClientIds");
        }
    }
    XResClientIdSpec spec = { window, 2 /* XRES_CLIENT_ID_PID_MASK */ };
    XResClientIdValue *ids = NULL;
    long n = 0;
    int pid = 0;
    if (!query || !window || query(display, 1, &spec, &n, &ids) != 0 /* Success */) return 0;
    for (long i = 0; i < n; i++) if (pid_of(&ids[i]) > 0) pid = pid_of(&ids[i]);
    destroy(n, ids);
    return (uint32_t)pid;
}
