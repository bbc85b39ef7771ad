/* Stand-in for user32.dll on Linux, for capture-poc: SetProcessDpiAwarenessContext, GetDC/ReleaseDC
   (the screen DC is the handle 1), one 1920x1080 monitor, the handle 1, named \\.\DISPLAY1
   (EnumDisplayMonitors, GetMonitorInfoW; GetCursorPos at its centre; MonitorFromPoint is in capture.c)
   and a per-thread message queue (PostThreadMessageW, GetMessageW; msg.time is the post time on the clock
   of Environment.TickCount). RegisterHotKey posts WM_HOTKEY here (hotkeys.c). */
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { void *hwnd; uint32_t message; uintptr_t wParam; intptr_t lParam; uint32_t time; POINT pt; } MSG;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; uint16_t szDevice[32]; } MONITORINFOEXW;
typedef int (*MONITORENUMPROC)(intptr_t, intptr_t, RECT *, intptr_t);

#define WIDTH 1920
#define HEIGHT 1080
#define WM_QUIT 0x0012

int SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }
intptr_t GetDC(intptr_t hwnd) { (void)hwnd; return 1; }
int ReleaseDC(intptr_t hwnd, intptr_t hdc) { (void)hwnd; (void)hdc; return 1; }
int GetCursorPos(POINT *p) { p->x = WIDTH / 2; p->y = HEIGHT / 2; return 1; }

int EnumDisplayMonitors(intptr_t hdc, intptr_t clip, MONITORENUMPROC proc, intptr_t data)
{
    (void)hdc; (void)clip;
    RECT r = { 0, 0, WIDTH, HEIGHT };
    proc(1, 0, &r, data);
    return 1;
}

int GetMonitorInfoW(intptr_t monitor, MONITORINFOEXW *mi)
{
    static const char name[] = "\\\\.\\DISPLAY1";
    if (monitor != 1) return 0;
    mi->rcMonitor = mi->rcWork = (RECT){ 0, 0, WIDTH, HEIGHT };
    mi->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    for (size_t i = 0; i < sizeof name; i++) mi->szDevice[i] = (uint16_t)name[i];
    return 1;
}

/* Posted messages wait here until the thread they are for takes them with GetMessageW. */
static struct { uint32_t thread, message, time; uintptr_t wParam; intptr_t lParam; } queue[64];
static int queued;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t posted = PTHREAD_COND_INITIALIZER;

int PostThreadMessageW(uint32_t thread, uint32_t message, uintptr_t wParam, intptr_t lParam)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &now);
    pthread_mutex_lock(&lock);
    int ok = queued < 64;
    if (ok) {
        queue[queued].thread = thread; queue[queued].message = message; queue[queued].wParam = wParam;
        queue[queued].lParam = lParam; queue[queued++].time = (uint32_t)(now.tv_sec * 1000 + now.tv_nsec / 1000000);
    }
    pthread_cond_broadcast(&posted);
    pthread_mutex_unlock(&lock);
    return ok;
}

int GetMessageW(MSG *msg, intptr_t hwnd, uint32_t min, uint32_t max)
{
    (void)hwnd; (void)min; (void)max;
    uint32_t self = (uint32_t)syscall(SYS_gettid);
    pthread_mutex_lock(&lock);
    for (;;) {
        for (int i = 0; i < queued; i++) {
            if (queue[i].thread != self) continue;
            memset(msg, 0, sizeof *msg);
            msg->message = queue[i].message; msg->wParam = queue[i].wParam; msg->lParam = queue[i].lParam;
            msg->time = queue[i].time;
            memmove(&queue[i], &queue[i + 1], (size_t)(--queued - i) * sizeof queue[0]);
            pthread_mutex_unlock(&lock);
            return msg->message == WM_QUIT ? 0 : 1;
        }
        pthread_cond_wait(&posted, &lock);
    }
}
