/*
 * Stand-in for user32.dll on Linux (built as libuser32.so beside CollectorHub.exe, where Mono
 * looks for it): the window calls that Native binds, over Xlib. Mono's WinForms handles are X11
 * window ids, so a window handle here is an X window. Top-level windows are the root's children,
 * the owning process is _NET_WM_PID, the owner is WM_TRANSIENT_FOR, the text is
 * _NET_WM_NAME or WM_NAME, visibility is the map state, SetParent re-parents, SetWindowPos moves
 * and resizes, and WM_CLOSE becomes a WM_DELETE_WINDOW message. Errors for windows that are gone
 * are ignored on this library's own connection, so they never end the process.
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <string.h>

typedef int (*enum_proc)(Window, intptr_t);
static Display *display;
static XErrorHandler previous;

static int on_error(Display *d, XErrorEvent *e) { return d == display ? 0 : previous ? previous(d, e) : 0; }

static Display *x(void) {
    if (!display && (display = XOpenDisplay(NULL))) previous = XSetErrorHandler(on_error);
    return display;
}

static Atom atom(const char *name) { return XInternAtom(x(), name, False); }

/* The property's items, or NULL; the caller frees them with XFree. */
static unsigned char *property(Window w, const char *name, Atom type, unsigned long *count) {
    Atom actual; int format; unsigned long after; unsigned char *data = NULL;
    if (XGetWindowProperty(x(), w, atom(name), 0, 65536, False, type, &actual, &format, count, &after, &data) != Success || !data || actual == None) {
        if (data) XFree(data);
        return NULL;
    }
    return data;
}

int IsWindow(Window w) { XWindowAttributes a; return x() && w && XGetWindowAttributes(x(), w, &a); }

int IsWindowVisible(Window w) { XWindowAttributes a; return x() && w && XGetWindowAttributes(x(), w, &a) && a.map_state == IsViewable; }

/* Iconic when the window manager's WM_STATE says so (3 is IconicState). */
int IsIconic(Window w) {
    unsigned long count = 0; long *state = (long *)property(w, "WM_STATE", AnyPropertyType, &count);
    int iconic = state && count > 0 && state[0] == 3;
    if (state) XFree(state);
    return iconic;
}

/* Zoomed when _NET_WM_STATE holds both maximized states. */
int IsZoomed(Window w) {
    unsigned long count = 0; Atom *states = (Atom *)property(w, "_NET_WM_STATE", XA_ATOM, &count);
    int found = 0;
    for (unsigned long i = 0; states && i < count; i++)
        if (states[i] == atom("_NET_WM_STATE_MAXIMIZED_VERT") || states[i] == atom("_NET_WM_STATE_MAXIMIZED_HORZ")) found++;
    if (states) XFree(states);
    return found == 2;
}

/* SW_HIDE (0) unmaps; every other command maps and raises. Returns whether it was visible. */
int ShowWindow(Window w, int command) {
    int was = IsWindowVisible(w);
    if (!x()) return 0;
    if (command == 0) XUnmapWindow(x(), w); else XMapRaised(x(), w);
    XFlush(x());
    return was;
}

/* SWP_NOSIZE 0x1, SWP_NOMOVE 0x2, SWP_SHOWWINDOW 0x40, SWP_HIDEWINDOW 0x80; z-order is left alone. */
int SetWindowPos(Window w, Window after, int left, int top, int width, int height, unsigned flags) {
    (void)after;
    if (!IsWindow(w)) return 0;
    if (!(flags & 1) && !(flags & 2)) XMoveResizeWindow(x(), w, left, top, width > 0 ? width : 1, height > 0 ? height : 1);
    else if (!(flags & 2)) XMoveWindow(x(), w, left, top);
    else if (!(flags & 1)) XResizeWindow(x(), w, width > 0 ? width : 1, height > 0 ? height : 1);
    if (flags & 0x40) XMapWindow(x(), w);
    if (flags & 0x80) XUnmapWindow(x(), w);
    XFlush(x());
    return 1;
}

/* Calls back with each child of the root window until the callback returns 0. */
int EnumWindows(enum_proc callback, intptr_t value) {
    Window root, parent, *children = NULL; unsigned int count = 0;
    if (!x() || !XQueryTree(x(), DefaultRootWindow(x()), &root, &parent, &children, &count)) return 0;
    for (unsigned int i = 0; i < count && callback(children[i], value); i++) {}
    if (children) XFree(children);
    return 1;
}

/* The process id from _NET_WM_PID; the returned thread id is that process id too, or 0 when unknown. */
unsigned GetWindowThreadProcessId(Window w, unsigned *pid) {
    unsigned long count = 0; long *value = IsWindow(w) ? (long *)property(w, "_NET_WM_PID", XA_CARDINAL, &count) : NULL;
    unsigned found = value && count > 0 ? (unsigned)value[0] : 0;
    if (value) XFree(value);
    if (pid) *pid = found;
    return found;
}

/* GW_OWNER (4) is the WM_TRANSIENT_FOR window; other relations are not kept. */
Window GetWindow(Window w, unsigned command) {
    Window owner = 0;
    if (command == 4 && IsWindow(w) && XGetTransientForHint(x(), w, &owner)) return owner;
    return 0;
}

/* The title as UTF-16, from _NET_WM_NAME (UTF-8) or else WM_NAME (Latin-1); returns its length. */
static int title(Window w, uint16_t *out, int max) {
    unsigned long count = 0; int n = 0, latin = 0;
    unsigned char *text = IsWindow(w) ? property(w, "_NET_WM_NAME", atom("UTF8_STRING"), &count) : NULL;
    if (!text && IsWindow(w)) { text = property(w, "WM_NAME", AnyPropertyType, &count); latin = 1; }
    for (unsigned long i = 0; text && i < count;) {
        unsigned c = text[i++];
        if (!latin && c >= 0xC0) {
            int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> more;
            while (more-- > 0 && i < count) c = (c << 6) | (text[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (out && n + 2 < max) { out[n] = 0xD800 | ((c - 0x10000) >> 10); out[n + 1] = 0xDC00 | ((c - 0x10000) & 0x3FF); }
            n += 2;
        } else {
            if (out && n + 1 < max) out[n] = (uint16_t)c;
            n++;
        }
    }
    if (text) XFree(text);
    return n;
}

int GetWindowTextLengthW(Window w) { return title(w, NULL, 0); }

int GetWindowTextW(Window w, uint16_t *buffer, int max) {
    if (!buffer || max <= 0) return 0;
    int n = title(w, buffer, max);
    if (n > max - 1) n = max - 1;
    buffer[n] = 0;
    return n;
}

/* GWL_STYLE (-16): WS_VISIBLE from the map state, WS_CHILD below another window, else a framed
 * top-level window (WS_CAPTION | WS_THICKFRAME). */
int GetWindowLongW(Window w, int index) {
    Window root, parent = 0, *children = NULL; unsigned int count = 0;
    if (index != -16 || !IsWindow(w) || !XQueryTree(x(), w, &root, &parent, &children, &count)) return 0;
    if (children) XFree(children);
    return (IsWindowVisible(w) ? 0x10000000 : 0) | (parent == root ? 0x00C40000 : 0x40000000);
}

/* Clearing WS_CAPTION asks the window manager for no decorations through _MOTIF_WM_HINTS. */
int SetWindowLongW(Window w, int index, int value) {
    int old = GetWindowLongW(w, index);
    if (index == -16 && IsWindow(w) && !(value & 0x00C00000)) {
        long hints[5] = { 2, 0, 0, 0, 0 };
        XChangeProperty(x(), w, atom("_MOTIF_WM_HINTS"), atom("_MOTIF_WM_HINTS"), 32, PropModeReplace, (unsigned char *)hints, 5);
        XFlush(x());
    }
    return old;
}

/* Re-parents the window to the top-left of the new parent and returns the old parent. */
Window SetParent(Window child, Window parent) {
    Window root, old = 0, *children = NULL; unsigned int count = 0;
    if (!IsWindow(child) || !XQueryTree(x(), child, &root, &old, &children, &count)) return 0;
    if (children) XFree(children);
    XReparentWindow(x(), child, parent ? parent : root, 0, 0);
    XSync(x(), False);
    return old;
}

/* WM_CLOSE (0x10) is sent as WM_DELETE_WINDOW; other messages are dropped. */
int PostMessageW(Window w, unsigned message, intptr_t wparam, intptr_t lparam) {
    (void)wparam; (void)lparam;
    if (message != 0x10 || !IsWindow(w)) return 0;
    XEvent e; memset(&e, 0, sizeof e);
    e.xclient.type = ClientMessage; e.xclient.window = w; e.xclient.message_type = atom("WM_PROTOCOLS");
    e.xclient.format = 32; e.xclient.data.l[0] = (long)atom("WM_DELETE_WINDOW"); e.xclient.data.l[1] = CurrentTime;
    XSendEvent(x(), w, False, NoEventMask, &e);
    XFlush(x());
    return 1;
}
