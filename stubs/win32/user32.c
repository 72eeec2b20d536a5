/* Stand-in for the Windows DLL user32.dll on Linux: the foreground window and its monitor, asked of
   the X server named by DISPLAY (libX11). With no display there is no foreground window.
   Built into sysmon's output as user32.dll. */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

typedef struct { int L, T, R, B; } RECT;
typedef struct { int cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; } MONITORINFO;

static Display *dpy;

static int Ignore(Display *d, XErrorEvent *e) { return 0; }

static Display *Dpy(void)
{
    if (!dpy && getenv("DISPLAY") && (dpy = XOpenDisplay(NULL))) XSetErrorHandler(Ignore);
    return dpy;
}

/* the first 32-bit value of a window's property, 0 when it has none */
static unsigned long Prop(Window w, const char *name, Atom type)
{
    Atom t; int fmt; unsigned long n, left, v = 0; unsigned char *p = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, type,
            &t, &fmt, &n, &left, &p) == Success && p && n) v = *(unsigned long *)p;
    if (p) XFree(p);
    return v;
}

Window GetForegroundWindow(void)
{
    Window w; int revert;
    if (!Dpy()) return 0;
    if ((w = Prop(DefaultRootWindow(dpy), "_NET_ACTIVE_WINDOW", XA_WINDOW))) return w;
    XGetInputFocus(dpy, &w, &revert);
    return w == PointerRoot ? 0 : w;
}

/* the pid of the window's process; its main thread has the same id on Linux */
uint32_t GetWindowThreadProcessId(Window h, uint32_t *pid)
{
    *pid = Dpy() && h ? (uint32_t)Prop(h, "_NET_WM_PID", XA_CARDINAL) : 0;
    return *pid;
}

int GetWindowRect(Window h, RECT *r)
{
    XWindowAttributes a; Window child;
    if (!Dpy() || !h || !XGetWindowAttributes(dpy, h, &a)) return 0;
    /* the rectangle takes in the border, as Windows' takes in the frame */
    XTranslateCoordinates(dpy, h, a.root, -a.border_width, -a.border_width, &r->L, &r->T, &child);
    r->R = r->L + a.width + 2 * a.border_width;
    r->B = r->T + a.height + 2 * a.border_width;
    return 1;
}

/* the window's screen stands for its monitor, by that screen's root window */
Window MonitorFromWindow(Window h, uint32_t flags)
{
    XWindowAttributes a;
    if (!Dpy()) return 0;
    return h && XGetWindowAttributes(dpy, h, &a) ? a.root : DefaultRootWindow(dpy);
}

int GetMonitorInfo(Window m, MONITORINFO *mi)
{
    XWindowAttributes a;
    if (!Dpy() || !m || !XGetWindowAttributes(dpy, m, &a)) return 0;
    mi->rcMonitor.L = mi->rcMonitor.T = 0;
    mi->rcMonitor.R = a.width;
    mi->rcMonitor.B = a.height;
    mi->rcWork = mi->rcMonitor;
    mi->dwFlags = 1; /* primary */
    return 1;
}
