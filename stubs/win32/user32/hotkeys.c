/* Stand-in for the user32.dll hotkey functions (Capture.App HotkeyManager): RegisterHotKey and UnregisterHotKey.
   A hotkey is a passive key grab on the X server's root window (DISPLAY). A gesture this process has
   registered already, or one that another X client has grabbed, is refused with
   ERROR_HOTKEY_ALREADY_REGISTERED (1409, left in errno, which Mono reports as the last Win32 error).
   A press reaches the window as WM_HOTKEY (wParam = id, lParam = MOD_* | vk << 16) through Mono's WinForms,
   as the client message it uses for PostMessage (_SWF_PostMessageAtom); a hotkey registered without a window
   goes to the registering thread's queue (PostThreadMessageW, poc.c). MOD_NOREPEAT drops key repeats.
   libX11.so.6 is loaded at run time (no headers needed). Build: gcc -shared -fPIC -o libuser32.dll.so *.c */
#include <dlfcn.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef unsigned long XID;
typedef struct { int type; void *display; XID resourceid; unsigned long serial;
    unsigned char error_code, request_code, minor_code; } XErrorEvent;
typedef union {
    int type;
    struct { int type; unsigned long serial; int send_event; void *display; XID window, root, subwindow;
        unsigned long time; int x, y, x_root, y_root; unsigned state, keycode; int same_screen; } key;
    struct { int type; unsigned long serial; int send_event; void *display; XID window, message_type;
        int format; long l[5]; } client;
    long pad[24];
} XEvent;
typedef int (*XErrorHandler)(void *, XErrorEvent *);

#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409
#define ERROR_HOTKEY_NOT_REGISTERED 1419
#define KEY_PRESS 2
#define KEY_RELEASE 3
#define CLIENT_MESSAGE 33
#define BAD_ACCESS 10
#define X_GRAB_KEY 33

static struct {
    void *(*OpenDisplay)(const char *);
    XID (*DefaultRootWindow)(void *);
    int (*ConnectionNumber)(void *);
    unsigned char (*KeysymToKeycode)(void *, XID);
    int (*GrabKey)(void *, int, unsigned, XID, int, int, int);
    int (*UngrabKey)(void *, int, unsigned, XID);
    int (*Sync)(void *, int);
    int (*Flush)(void *);
    int (*Pending)(void *);
    int (*NextEvent)(void *, XEvent *);
    int (*SendEvent)(void *, XID, int, long, XEvent *);
    XID (*InternAtom)(void *, const char *, int);
    XErrorHandler (*SetErrorHandler)(XErrorHandler);
    int (*XkbSetDetectableAutoRepeat)(void *, int, int *);
} x;

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam);

static struct hotkey { intptr_t hwnd; int id; uint32_t mods, vk, thread; unsigned code, xmods; int down; } keys[64];
static int count;
static void *dpy;
static XID root, post_atom;
static volatile int refused;
static XErrorHandler previous;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* Set while a grab is checked. Errors on our connection are ours (BadAccess of a grab = the keys are
   taken); others go to the handler that was there before (Mono's). */
static int on_error(void *d, XErrorEvent *e)
{
    if (d != dpy) return previous ? previous(d, e) : 0;
    if (e->error_code == BAD_ACCESS && e->request_code == X_GRAB_KEY) refused = 1;
    return 0;
}

/* Windows virtual key to X keysym (the keys HotkeyGesture can hold). */
static XID keysym(uint32_t vk)
{
    static const struct { uint32_t vk; XID sym; } named[] = {
        { 0x2C, 0xff61 /* Print */ }, { 0x13, 0xff13 /* Pause */ }, { 0x20, 0x20 }, { 0x09, 0xff09 },
        { 0x2D, 0xff63 /* Insert */ }, { 0x24, 0xff50 /* Home */ }, { 0x23, 0xff57 /* End */ },
        { 0x21, 0xff55 /* Prior */ }, { 0x22, 0xff56 /* Next */ }, { 0x25, 0xff51 }, { 0x26, 0xff52 },
        { 0x27, 0xff53 }, { 0x28, 0xff54 },
    };
    if ((vk >= '0' && vk <= '9') || (vk >= 'A' && vk <= 'Z')) return vk | 0x20 * (vk >= 'A');
    if (vk >= 0x60 && vk <= 0x69) return 0xffb0 + vk - 0x60;   /* KP_0.. */
    if (vk >= 0x70 && vk <= 0x87) return 0xffbe + vk - 0x70;   /* F1.. */
    for (size_t i = 0; i < sizeof named / sizeof *named; i++) if (named[i].vk == vk) return named[i].sym;
    return 0;
}

/* Each grab is repeated with Caps Lock and Num Lock on, so those do not matter. */
static void grab(struct hotkey *k, int on)
{
    static const unsigned locks[] = { 0, 2 /* Lock */, 16 /* Mod2 = Num Lock */, 18 };
    for (int i = 0; i < 4; i++)
        if (on) x.GrabKey(dpy, (int)k->code, k->xmods | locks[i], root, 0, 1 /* GrabModeAsync */, 1);
        else x.UngrabKey(dpy, (int)k->code, k->xmods | locks[i], root);
}

static void on_key(XEvent *e)
{
    unsigned state = e->key.state & (1 | 4 | 8 | 64);
    for (int i = 0; i < count; i++) {
        struct hotkey *k = &keys[i];
        if (k->code != e->key.keycode) continue;
        if (e->type == KEY_RELEASE) { k->down = 0; continue; }   /* whatever modifiers are still held */
        if (k->xmods != state) continue;
        if (k->down && (k->mods & MOD_NOREPEAT)) continue;
        k->down = 1;
        intptr_t lparam = (intptr_t)((k->mods & 0xF) | k->vk << 16);
        if (!k->hwnd) { PostThreadMessageW(k->thread, WM_HOTKEY, (uintptr_t)k->id, lparam); continue; }
        XEvent m;
        memset(&m, 0, sizeof m);
        m.client.type = CLIENT_MESSAGE;
        m.client.window = (XID)k->hwnd;
        m.client.message_type = post_atom;
        m.client.format = 32;
        m.client.l[0] = (long)k->hwnd;
        m.client.l[1] = WM_HOTKEY;
        m.client.l[2] = k->id;
        m.client.l[3] = (long)lparam;
        x.SendEvent(dpy, (XID)k->hwnd, 0, 0, &m);
        x.Flush(dpy);
    }
}

static void *listen_keys(void *arg)
{
    (void)arg;
    struct pollfd p = { x.ConnectionNumber(dpy), POLLIN, 0 };
    for (;;) {
        poll(&p, 1, 200);
        pthread_mutex_lock(&lock);
        XEvent e;
        while (x.Pending(dpy)) {
            x.NextEvent(dpy, &e);
            if (e.type == KEY_PRESS || e.type == KEY_RELEASE) on_key(&e);
        }
        pthread_mutex_unlock(&lock);
    }
    return NULL;
}

/* Opens our own connection once and starts the thread that reads its key events. */
static int open_display(void)
{
    if (dpy) return 1;
    void *l = dlopen("libX11.so.6", RTLD_NOW);
    if (!l) return 0;
#define S(f) *(void **)&x.f = dlsym(l, "X" #f)
    S(OpenDisplay); S(DefaultRootWindow); S(ConnectionNumber); S(KeysymToKeycode); S(GrabKey); S(UngrabKey);
    S(Sync); S(Flush); S(Pending); S(NextEvent); S(SendEvent); S(InternAtom); S(SetErrorHandler);
    *(void **)&x.XkbSetDetectableAutoRepeat = dlsym(l, "XkbSetDetectableAutoRepeat");
    if (!(dpy = x.OpenDisplay(NULL))) return 0;
    root = x.DefaultRootWindow(dpy);
    post_atom = x.InternAtom(dpy, "_SWF_PostMessageAtom", 0);
    x.XkbSetDetectableAutoRepeat(dpy, 1, NULL);
    pthread_t t;
    pthread_create(&t, NULL, listen_keys, NULL);
    pthread_detach(t);
    return 1;
}

int RegisterHotKey(intptr_t hwnd, int id, uint32_t mods, uint32_t vk)
{
    struct hotkey k = { hwnd, id, mods, vk, (uint32_t)syscall(SYS_gettid), 0, 0, 0 };
    k.xmods = (mods & MOD_SHIFT ? 1 : 0) | (mods & MOD_CONTROL ? 4 : 0) | (mods & MOD_ALT ? 8 : 0) | (mods & MOD_WIN ? 64 : 0);
    int ok = 0, err = ERROR_HOTKEY_ALREADY_REGISTERED;
    pthread_mutex_lock(&lock);
    if (!open_display() || count == 64 || !keysym(vk) || !(k.code = x.KeysymToKeycode(dpy, keysym(vk))))
        err = 1 /* ERROR_INVALID_FUNCTION */;
    else {
        int taken = 0;
        for (int i = 0; i < count; i++) taken |= keys[i].code == k.code && keys[i].xmods == k.xmods;
        if (!taken) {
            refused = 0;
            previous = x.SetErrorHandler(on_error);
            grab(&k, 1);
            x.Sync(dpy, 0);
            if (refused) { grab(&k, 0); x.Sync(dpy, 0); }
            else { keys[count++] = k; ok = 1; }
            x.SetErrorHandler(previous);
        }
    }
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : err;
    return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    int ok = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < count && !ok; i++)
        if (keys[i].hwnd == hwnd && keys[i].id == id) {
            ok = 1;
            grab(&keys[i], 0);
            x.Flush(dpy);
            keys[i] = keys[--count];
        }
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : ERROR_HOTKEY_NOT_REGISTERED;
    return ok;
}
