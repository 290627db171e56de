/* Stand-in for the parts of Windows' window manager (user32.dll, dwmapi.dll) and shell32.dll that
 * the launcher and Velopack call, over X11 (Xvfb). Built with gcc into libuser32.so, libdwmapi.so and
 * libshell32.so beside the launcher. An HWND is an X top-level window id, its process id comes from
 * the X-Resource extension, and the window style is kept here per window. One lock serialises the
 * calls, because the launcher's 50 ms loop and the bridge's tasks call in at once. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>

typedef int (*EnumWindowsProc)(intptr_t hwnd, intptr_t lParam);
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { int length, flags, showCmd, ptMin[2], ptMax[2]; RECT rcNormalPosition; } WINDOWPLACEMENT;

#define WS_VISIBLE 0x10000000L
#define WS_CAPTION 0x00C00000L
#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define GWL_STYLE (-16)
#define WM_SETICON 0x0080

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static struct { Window window; long style; intptr_t icon[2]; } windows[256];

static int ignore_error(Display *d, XErrorEvent *e) { return 0; }

static Display *open_display(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL))) XSetErrorHandler(ignore_error);
    return display;
}

static intptr_t done(intptr_t result) { if (display) XFlush(display); pthread_mutex_unlock(&lock); return result; }

/* The window's slot, made on first use with the style of a visible captioned window. */
static int slot(Window window)
{
    int i;
    for (i = 0; i < 256 && windows[i].window && windows[i].window != window; i++) ;
    if (i == 256) i = window % 256;
    if (windows[i].window != window) { windows[i].window = window; windows[i].style = WS_OVERLAPPEDWINDOW | WS_VISIBLE; windows[i].icon[0] = windows[i].icon[1] = 0; }
    return i;
}

static int window_rect(Window window, RECT *rect)
{
    XWindowAttributes a;
    Window child;
    int x, y;
    if (!XGetWindowAttributes(display, window, &a)) return 0;
    XTranslateCoordinates(display, window, a.root, 0, 0, &x, &y, &child);
    *rect = (RECT){ x, y, x + a.width, y + a.height };
    return 1;
}

int EnumWindows(EnumWindowsProc callback, intptr_t lParam)
{
    Window root, parent, *children = NULL;
    unsigned int count = 0;
    if (!open_display() || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return done(0);
    pthread_mutex_unlock(&lock);
    for (unsigned int i = 0; i < count && callback(children[i], lParam); i++) ;
    if (children) XFree(children);
    return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *processId)
{
    XResClientIdSpec spec = { (XID)hwnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    *processId = 0;
    if (open_display() && XResQueryClientIds(display, 1, &spec, &count, &ids) == Success)
    {
        for (long i = 0; i < count; i++)
            if (XResGetClientPid(&ids[i]) > 0) *processId = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    return done(*processId);
}

int IsWindowVisible(intptr_t hwnd)
{
    XWindowAttributes a;
    return done(open_display() && XGetWindowAttributes(display, hwnd, &a) && a.map_state == IsViewable);
}

/* The top-level window that holds the input focus. */
intptr_t GetForegroundWindow(void)
{
    Window focus, root, parent, *children;
    unsigned int count;
    int revert;
    if (!open_display()) return done(0);
    XGetInputFocus(display, &focus, &revert);
    while (focus != None && focus != PointerRoot && XQueryTree(display, focus, &root, &parent, &children, &count))
    {
        if (children) XFree(children);
        if (parent == root) return done(focus);
        focus = parent;
    }
    return done(0);
}

int GetWindowRect(intptr_t hwnd, RECT *rect)
{
    return done(open_display() && window_rect(hwnd, rect));
}

int SetWindowText(intptr_t hwnd, const uint16_t *text)
{
    char utf8[1024], *list[] = { utf8 };
    size_t n = 0;
    XTextProperty property;
    /* UTF-16 to UTF-8; the title goes to WM_NAME and _NET_WM_NAME. */
    for (; *text && n < sizeof utf8 - 4; text++)
    {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) utf8[n++] = c;
        else if (c < 0x800) { utf8[n++] = 0xC0 | c >> 6; utf8[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { utf8[n++] = 0xE0 | c >> 12; utf8[n++] = 0x80 | (c >> 6 & 0x3F); utf8[n++] = 0x80 | (c & 0x3F); }
        else { utf8[n++] = 0xF0 | c >> 18; utf8[n++] = 0x80 | (c >> 12 & 0x3F); utf8[n++] = 0x80 | (c >> 6 & 0x3F); utf8[n++] = 0x80 | (c & 0x3F); }
    }
    utf8[n] = 0;
    if (!open_display() || Xutf8TextListToTextProperty(display, list, 1, XStdICCTextStyle, &property) < 0) return done(0);
    XSetWMName(display, hwnd, &property);
    XFree(property.value);
    XChangeProperty(display, hwnd, XInternAtom(display, "_NET_WM_NAME", False), XInternAtom(display, "UTF8_STRING", False), 8, PropModeReplace, (unsigned char *)utf8, n);
    return done(1);
}

intptr_t GetWindowLongPtrW(intptr_t hwnd, int index)
{
    XWindowAttributes a;
    if (!open_display() || index != GWL_STYLE || !XGetWindowAttributes(display, hwnd, &a)) return done(0);
    return done(windows[slot(hwnd)].style);
}

/* A style without WS_CAPTION takes the X window's decorations away through _MOTIF_WM_HINTS. */
intptr_t SetWindowLongPtrW(intptr_t hwnd, int index, intptr_t value)
{
    XWindowAttributes a;
    if (!open_display() || index != GWL_STYLE || !XGetWindowAttributes(display, hwnd, &a)) return done(0);
    int i = slot(hwnd);
    long previous = windows[i].style;
    long hints[5] = { 2, 0, (value & WS_CAPTION) == WS_CAPTION, 0, 0 };
    windows[i].style = value;
    Atom motif = XInternAtom(display, "_MOTIF_WM_HINTS", False);
    XChangeProperty(display, hwnd, motif, motif, 32, PropModeReplace, (unsigned char *)hints, 5);
    return done(previous);
}

intptr_t GetWindowLong(intptr_t hwnd, int index) { return (int32_t)GetWindowLongPtrW(hwnd, index); }
intptr_t SetWindowLong(intptr_t hwnd, int index, intptr_t value) { return (int32_t)SetWindowLongPtrW(hwnd, index, (int32_t)value); }

/* HWND_TOPMOST (-1) raises the window; position and size are the X window's geometry. */
int SetWindowPos(intptr_t hwnd, intptr_t insertAfter, int x, int y, int cx, int cy, unsigned int flags)
{
    if (!open_display() || !XMoveResizeWindow(display, hwnd, x, y, cx, cy)) return done(0);
    if (insertAfter == -1) XRaiseWindow(display, hwnd);
    return done(1);
}

int MoveWindow(intptr_t hwnd, int x, int y, int width, int height, int repaint)
{
    return done(open_display() && XMoveResizeWindow(display, hwnd, x, y, width, height));
}

/* SW_HIDE (0) unmaps the window, every other command maps it; returns whether it was visible. */
int ShowWindow(intptr_t hwnd, int command)
{
    XWindowAttributes a;
    if (!open_display() || !XGetWindowAttributes(display, hwnd, &a)) return done(0);
    if (command == 0) XUnmapWindow(display, hwnd); else XMapWindow(display, hwnd);
    return done(a.map_state == IsViewable);
}

int GetWindowPlacement(intptr_t hwnd, WINDOWPLACEMENT *placement)
{
    XWindowAttributes a;
    if (!open_display() || !XGetWindowAttributes(display, hwnd, &a) || !window_rect(hwnd, &placement->rcNormalPosition)) return done(0);
    placement->flags = 0;
    placement->showCmd = a.map_state == IsViewable ? 1 : 0;
    return done(1);
}

/* WM_SETICON: the icon handle is libgdiplus's bitmap (Mono's Icon.Handle); its pixels become
 * _NET_WM_ICON. Returns the window's previous icon of that size. */
intptr_t SendMessage(intptr_t hwnd, unsigned int message, intptr_t wParam, intptr_t lParam)
{
    int (*width)(intptr_t, unsigned int *) = dlsym(RTLD_DEFAULT, "GdipGetImageWidth");
    int (*height)(intptr_t, unsigned int *) = dlsym(RTLD_DEFAULT, "GdipGetImageHeight");
    int (*pixel)(intptr_t, int, int, uint32_t *) = dlsym(RTLD_DEFAULT, "GdipBitmapGetPixel");
    unsigned int w = 0, h = 0;
    XWindowAttributes a;
    if (!open_display() || message != WM_SETICON || (wParam != 0 && wParam != 1) || !XGetWindowAttributes(display, hwnd, &a)) return done(0);
    int i = slot(hwnd);
    intptr_t previous = windows[i].icon[wParam];
    windows[i].icon[wParam] = lParam;
    if (lParam && width && height && pixel && !width(lParam, &w) && !height(lParam, &h) && w * h <= 256 * 256)
    {
        unsigned long *data = malloc((2 + w * h) * sizeof *data);
        uint32_t argb = 0;
        data[0] = w;
        data[1] = h;
        for (unsigned int p = 0; p < w * h; p++) { pixel(lParam, p % w, p / w, &argb); data[2 + p] = argb; }
        XChangeProperty(display, hwnd, XInternAtom(display, "_NET_WM_ICON", False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)data, 2 + w * h);
        free(data);
    }
    return done(previous);
}

/* The high bit is set while the key is down; VK_ESCAPE is XK_Escape, letters and digits keep
 * their codes. */
short GetAsyncKeyState(int key)
{
    char keys[32];
    if (!open_display()) return done(0);
    KeyCode code = XKeysymToKeycode(display, key == 0x1B ? XK_Escape : (KeySym)key);
    XQueryKeymap(display, keys);
    return done(code && (keys[code / 8] & (1 << (code % 8))) ? (short)0x8000 : 0);
}

/* No compositor transitions to turn off under X: S_OK for a window, E_HANDLE for none. */
int DwmSetWindowAttribute(intptr_t hwnd, int attribute, const void *value, int size)
{
    XWindowAttributes a;
    return done(open_display() && XGetWindowAttributes(display, hwnd, &a) ? 0 : (int)0x80070006);
}

/* X lets any client focus a window, so Velopack's call always succeeds. */
int AllowSetForegroundWindow(uint32_t processId) { return 1; }

/* There is no taskbar grouping to set under X. */
int SetCurrentProcessExplicitAppUserModelID(const uint16_t *appId) { return 0; }
