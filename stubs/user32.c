/*
 * Stand-in for the Windows desktop over X11, used only on this machine to run QuellenHelfer under
 * Mono. It holds just the user32, kernel32, dwmapi, ole32 and oleaut32 functions the program
 * calls and does their work on the X server. Built as libuser32.so, also found under the names
 * libdwmapi.so, libole32.so and liboleaut32.so; the kernel32 functions (GetCurrentThreadId,
 * CreateMutexW, CloseHandle) are found only when the library is loaded with LD_PRELOAD.
 *
 * A window handle is an X window id. A top-level window is the X window that carries the title:
 * a child of the root or, under a window manager's frame, its first titled descendant. Calls that
 * take a handle act on the top-level window holding it (Mono's Form.Handle is a child of it).
 * Messages reach Mono's WndProc as the ClientMessage _SWF_PostMessageAtom.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xlibint.h> /* XESetError */
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/XTest.h>
#include <errno.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <unistd.h>

typedef int WINBOOL; /* Win32 BOOL (Xmd.h owns the name BOOL) */
typedef Window HWND;
typedef uint16_t WCHAR;
typedef int32_t HRESULT;

#define WM_HOTKEY 0x0312
#define HWND_BROADCAST 0xFFFF
#define ERROR_INVALID_PARAMETER 87
#define ERROR_ALREADY_EXISTS 183
#define ERROR_HOTKEY_ALREADY_REGISTERED 1409

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy, *hk;        /* shared connection; the hotkey thread's connection */
static int dpy_err, hk_err;      /* last X error on each */

/* Per-connection error hook: records the error instead of calling the process-wide handler. */
static int on_error(Display *d, xError *e, XExtCodes *codes, int *ret)
{
    (void)codes;
    if (d == hk) hk_err = e->errorCode; else dpy_err = e->errorCode;
    *ret = 0;
    return 1;
}

static Display *open_display(void)
{
    XInitThreads();
    Display *d = XOpenDisplay(NULL);
    if (d) XESetError(d, XAddExtension(d)->extension, on_error);
    return d;
}

/* Takes the shared connection, opening it on first use; NULL (and unlocked) without a display. */
static Display *lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy) dpy = open_display();
    if (dpy) dpy_err = 0; else pthread_mutex_unlock(&mu);
    return dpy;
}

static void unlock(void) { pthread_mutex_unlock(&mu); }

static unsigned char *prop(Display *d, Window w, const char *name, Atom *type, unsigned long *n)
{
    Atom t = None; int format; unsigned long count, after; unsigned char *v = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, name, False), 0, 1 << 16, False, AnyPropertyType,
                           &t, &format, &count, &after, &v) != Success || t == None) {
        if (v) XFree(v);
        return NULL;
    }
    if (type) *type = t;
    if (n) *n = count;
    return v;
}

static unsigned char *title(Display *d, Window w, Atom *type, unsigned long *n)
{
    unsigned char *v = prop(d, w, "_NET_WM_NAME", type, n);
    return v ? v : prop(d, w, "WM_NAME", type, n);
}

static int titled(Display *d, Window w)
{
    unsigned char *v = title(d, w, NULL, NULL);
    if (v) XFree(v);
    return v != NULL;
}

/* The first titled window in w's subtree, w itself first; 0 when none. */
static Window titled_in(Display *d, Window w)
{
    Window r, p, *kids, t = 0; unsigned n;
    if (titled(d, w)) return w;
    if (!XQueryTree(d, w, &r, &p, &kids, &n)) return 0;
    for (unsigned i = 0; i < n && !t; i++) t = titled_in(d, kids[i]);
    if (kids) XFree(kids);
    return t;
}

/* The top-level window of w: the one its child of the root stands for. Mono titles child
 * windows too, so only the root's child decides. */
static Window top(Display *d, Window w)
{
    Window r, p, *kids; unsigned n;
    for (; XQueryTree(d, w, &r, &p, &kids, &n); w = p) {
        if (kids) XFree(kids);
        if (p == r) { Window t = titled_in(d, w); return t ? t : w; }
    }
    return 0;
}

static int viewable(Display *d, Window w)
{
    XWindowAttributes a;
    return w && XGetWindowAttributes(d, w, &a) && a.map_state == IsViewable;
}

static int iconic(Display *d, Window w)
{
    unsigned long n = 0;
    unsigned char *v = w ? prop(d, w, "WM_STATE", NULL, &n) : NULL;
    int r = v && n > 0 && *(long *)v == IconicState;
    if (v) XFree(v);
    return r;
}

/* Queues a message for Mono's WndProc of the control whose handle is w. */
static void post(Display *d, Window w, unsigned msg, long wparam, long lparam)
{
    XEvent e = { .xclient = { .type = ClientMessage, .window = w, .format = 32,
        .message_type = XInternAtom(d, "_SWF_PostMessageAtom", False),
        .data.l = { (long)w, msg, wparam, lparam } } };
    XSendEvent(d, w, False, NoEventMask, &e);
}

static void post_tree(Display *d, Window w, unsigned msg, long wparam, long lparam)
{
    Window r, p, *kids; unsigned n;
    post(d, w, msg, wparam, lparam);
    if (!XQueryTree(d, w, &r, &p, &kids, &n)) return;
    for (unsigned i = 0; i < n; i++) post_tree(d, kids[i], msg, wparam, lparam);
    if (kids) XFree(kids);
}

/* Virtual key to keysym: modifiers, letters and digits. */
static KeySym keysym(unsigned vk)
{
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    switch (vk) {
    case 0x10: case 0xA0: return XK_Shift_L;
    case 0xA1: return XK_Shift_R;
    case 0x11: case 0xA2: return XK_Control_L;
    case 0xA3: return XK_Control_R;
    case 0x12: case 0xA4: return XK_Alt_L;
    case 0xA5: return XK_Alt_R;
    case 0x5B: return XK_Super_L;
    case 0x5C: return XK_Super_R;
    }
    return NoSymbol;
}

/* The modifier bit the key with this keysym sets, 0 when none. */
static unsigned modmask(Display *d, KeySym ks)
{
    XModifierKeymap *m = XGetModifierMapping(d);
    KeyCode kc = XKeysymToKeycode(d, ks);
    unsigned r = 0;
    for (int i = 0; kc && i < 8 * m->max_keypermod; i++)
        if (m->modifiermap[i] == kc) r = 1u << (i / m->max_keypermod);
    XFreeModifiermap(m);
    return r;
}

/* Windows' generic Shift, Ctrl and Alt stand for the left and the right key: the right one's keysym. */
static KeySym right(unsigned vk)
{
    return vk == 0x10 ? XK_Shift_R : vk == 0x11 ? XK_Control_R : vk == 0x12 ? XK_Alt_R : NoSymbol;
}

/* The keysym's keycode, 0 for NoSymbol (which would match any empty keymap entry). */
static KeyCode keycode(Display *d, KeySym ks) { return ks ? XKeysymToKeycode(d, ks) : 0; }

static int pressed(const char *map, KeyCode kc) { return kc && (map[kc / 8] >> (kc % 8) & 1); }

/* A 0-terminated UTF-16 string as UTF-8; the caller frees it. */
static char *utf8(const WCHAR *name)
{
    size_t n = 0;
    while (name[n]) n++;
    char *s = malloc(3 * n + 1), *o = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n) c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else {
            int k = c < 0x800 ? 1 : c < 0x10000 ? 2 : 3;
            *o++ = (char)((0xFF00 >> (k + 1)) | c >> (6 * k));
            while (k--) *o++ = (char)(0x80 | ((c >> (6 * k)) & 0x3F));
        }
    }
    *o = 0;
    return s;
}

/* ---- Windows ---- */

WINBOOL EnumWindows(WINBOOL (*callback)(HWND, intptr_t), intptr_t lparam)
{
    Display *d = lock();
    if (!d) return 0;
    Window r, p, *kids = NULL; unsigned n = 0;
    XQueryTree(d, DefaultRootWindow(d), &r, &p, &kids, &n);
    /* XQueryTree lists bottom to top; Windows enumerates top to bottom. */
    for (unsigned i = 0; i < n / 2; i++) { Window t = kids[i]; kids[i] = kids[n - 1 - i]; kids[n - 1 - i] = t; }
    for (unsigned i = 0; i < n; i++) { Window t = titled_in(d, kids[i]); if (t) kids[i] = t; }
    unlock();
    for (unsigned i = 0; i < n && callback(kids[i], lparam); i++) ;
    if (kids) XFree(kids);
    return 1;
}

WINBOOL IsWindow(HWND h)
{
    Display *d = lock();
    if (!d) return 0;
    XWindowAttributes a;
    WINBOOL r = h && XGetWindowAttributes(d, h, &a);
    unlock();
    return r;
}

/* Minimized windows count as visible, as on Windows. */
WINBOOL IsWindowVisible(HWND h)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = h ? top(d, h) : 0;
    WINBOOL r = viewable(d, w) || iconic(d, w);
    unlock();
    return r;
}

WINBOOL IsIconic(HWND h)
{
    Display *d = lock();
    if (!d) return 0;
    WINBOOL r = iconic(d, h ? top(d, h) : 0);
    unlock();
    return r;
}

/* The title as UTF-16 into out (at most max - 1 units and a 0); returns its full length. */
static int text(HWND h, WCHAR *out, int max)
{
    Display *d = lock();
    if (!d) return 0;
    Atom type = None; unsigned long n = 0;
    Window w = h ? top(d, h) : 0;
    unsigned char *s = w ? title(d, w, &type, &n) : NULL;
    unlock();
    int len = 0;
#define PUT(u) (out && len < max - 1 ? out[len] = (WCHAR)(u) : 0, len++)
    for (unsigned long i = 0; s && i < n;) {
        uint32_t c = s[i++];
        if (type != XA_STRING && c >= 0xC0) { /* UTF-8; STRING is Latin-1 */
            int k = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            for (c &= 0x3F >> k; k-- && i < n; ) c = c << 6 | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) { PUT(0xD800 | (c - 0x10000) >> 10); c = 0xDC00 | (c & 0x3FF); }
        PUT(c);
    }
#undef PUT
    if (s) XFree(s);
    return len;
}

int GetWindowTextLengthW(HWND h) { return text(h, NULL, 0); }

int GetWindowTextW(HWND h, WCHAR *out, int max)
{
    if (!out || max <= 0) return 0;
    int len = text(h, out, max);
    if (len > max - 1) len = max - 1;
    out[len] = 0;
    return len;
}

/* The owning client's PID, through the X-Resource extension; it also serves as the thread id. */
uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    Display *d = lock();
    uint32_t r = 0;
    if (d) {
        XResClientIdSpec spec = { h, XRES_CLIENT_ID_PID_MASK };
        long n = 0; XResClientIdValue *ids = NULL;
        if (h && XResQueryClientIds(d, 1, &spec, &n, &ids) == Success)
            for (long i = 0; i < n; i++) {
                pid_t p = XResGetClientPid(&ids[i]);
                if (p > 0) r = (uint32_t)p;
            }
        XResClientIdsDestroy(n, ids);
        unlock();
    }
    if (pid) *pid = r;
    return r;
}

uint32_t GetCurrentThreadId(void) { return (uint32_t)gettid(); }

/* ---- Named mutexes ---- */

/* A named mutex is the X selection of its name: one owner on the display (a session's Local\),
 * given up by the server when the owner's connection closes. The handle that made it is the
 * selection's owner window; a handle to an existing one is the name's atom and holds nothing. */
void *CreateMutexW(void *attributes, WINBOOL initial_owner, const WCHAR *name)
{
    (void)attributes; (void)initial_owner;
    Display *d = name && *name ? lock() : NULL;
    if (!d) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    char *s = utf8(name);
    Atom a = XInternAtom(d, s, False);
    free(s);
    Window w = 0;
    XGrabServer(d); /* no other client takes the selection between the look and the claim */
    if (XGetSelectionOwner(d, a) == None) {
        w = XCreateSimpleWindow(d, DefaultRootWindow(d), 0, 0, 1, 1, 0, 0, 0);
        XSetSelectionOwner(d, a, w, CurrentTime);
    }
    XUngrabServer(d);
    XSync(d, False);
    unlock();
    errno = w ? 0 : ERROR_ALREADY_EXISTS;
    return (void *)(w ? w : a);
}

/* Destroying an owner window frees its selection. The owner windows are the only windows of the
 * shared connection: their ids lie in its resource range, which no atom reaches. */
WINBOOL CloseHandle(void *h)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = (Window)(uintptr_t)h;
    if ((w & ~d->resource_mask) == d->resource_base) XDestroyWindow(d, w);
    XSync(d, False);
    WINBOOL r = w && !dpy_err;
    unlock();
    return r;
}

/* The window holding the X input focus; where that is PointerRoot or none, the one under the pointer. */
HWND GetForegroundWindow(void)
{
    Display *d = lock();
    if (!d) return 0;
    Window f, r, c = 0; int revert, x, y; unsigned m;
    XGetInputFocus(d, &f, &revert);
    if (f == None || f == PointerRoot) {
        XQueryPointer(d, DefaultRootWindow(d), &r, &c, &x, &y, &x, &y, &m);
        f = c;
    }
    HWND w = f ? top(d, f) : 0;
    unlock();
    return w;
}

WINBOOL SetForegroundWindow(HWND h)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = h ? top(d, h) : 0;
    WINBOOL r = viewable(d, w);
    if (r) {
        XRaiseWindow(d, w);
        XSetInputFocus(d, w, RevertToPointerRoot, CurrentTime);
        XSync(d, False);
        r = !dpy_err;
    }
    unlock();
    return r;
}

WINBOOL BringWindowToTop(HWND h)
{
    Display *d = lock();
    if (!d) return 0;
    Window w = h ? top(d, h) : 0;
    if (w) XRaiseWindow(d, w);
    XSync(d, False);
    WINBOOL r = w && !dpy_err;
    unlock();
    return r;
}

/* Restore or show: on X both map the window (a window manager then leaves the iconic state). */
WINBOOL ShowWindowAsync(HWND h, int cmd)
{
    (void)cmd;
    Display *d = lock();
    if (!d) return 0;
    Window w = h ? top(d, h) : 0;
    if (w) XMapRaised(d, w);
    XSync(d, False);
    WINBOOL r = w && !dpy_err;
    unlock();
    return r;
}

/* X has no per-thread input queues: nothing to join. */
WINBOOL AttachThreadInput(uint32_t from, uint32_t to, WINBOOL attach)
{
    (void)from; (void)to; (void)attach;
    return 1;
}

/* ---- Hotkeys ---- */

static struct { Window w; int id; unsigned mods, vk, xmods; KeyCode kc; } keys[32];
static int nkeys;
static unsigned numlock;

static void grab(int on, KeyCode kc, unsigned xmods)
{
    unsigned locks[] = { 0, LockMask, numlock, LockMask | numlock };
    for (int i = 0; i < 4; i++)
        if (on) XGrabKey(hk, kc, xmods | locks[i], DefaultRootWindow(hk), False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(hk, kc, xmods | locks[i], DefaultRootWindow(hk));
}

/* Turns queued key presses into WM_HOTKEY for the window that registered the key; holds mu. */
static void drain(void)
{
    XEvent e;
    while (XPending(hk)) {
        XNextEvent(hk, &e);
        if (e.type != KeyPress) continue;
        /* End the grab the press started, so input sent in response reaches the focus window. */
        XUngrabKeyboard(hk, CurrentTime);
        unsigned state = e.xkey.state & 0xFF & ~(LockMask | numlock);
        for (int i = 0; i < nkeys; i++)
            if (keys[i].kc == e.xkey.keycode && keys[i].xmods == state)
                post(hk, keys[i].w, WM_HOTKEY, keys[i].id, (long)(keys[i].mods | keys[i].vk << 16));
        XFlush(hk);
    }
}

/* Reads the hotkey connection only under mu, so grab errors reach the XSync that asked for them. */
static void *hotkey_thread(void *arg)
{
    (void)arg;
    for (;;) {
        struct pollfd p = { ConnectionNumber(hk), POLLIN, 0 };
        poll(&p, 1, -1);
        pthread_mutex_lock(&mu);
        drain();
        pthread_mutex_unlock(&mu);
    }
    return NULL;
}

WINBOOL RegisterHotKey(HWND h, int id, unsigned mods, unsigned vk)
{
    pthread_mutex_lock(&mu);
    if (!hk && (hk = open_display())) {
        pthread_t t;
        numlock = modmask(hk, XK_Num_Lock);
        pthread_create(&t, NULL, hotkey_thread, NULL);
        pthread_detach(t);
    }
    KeyCode kc = hk ? keycode(hk, keysym(vk)) : 0;
    int error = kc && nkeys < 32 ? 0 : ERROR_INVALID_PARAMETER;
    unsigned xmods = 0;
    if (!error) {
        xmods = (mods & 1 ? modmask(hk, XK_Alt_L) : 0) | (mods & 2 ? ControlMask : 0)
              | (mods & 4 ? ShiftMask : 0) | (mods & 8 ? modmask(hk, XK_Super_L) : 0);
        for (int i = 0; i < nkeys; i++)
            if (keys[i].kc == kc && keys[i].xmods == xmods) error = ERROR_HOTKEY_ALREADY_REGISTERED;
    }
    if (!error) {
        hk_err = 0;
        grab(1, kc, xmods);
        XSync(hk, False);
        if (hk_err) { /* another client holds the key */
            grab(0, kc, xmods);
            XSync(hk, False);
            error = ERROR_HOTKEY_ALREADY_REGISTERED;
        } else {
            keys[nkeys].w = h; keys[nkeys].id = id; keys[nkeys].mods = mods & 0xF;
            keys[nkeys].vk = vk; keys[nkeys].xmods = xmods; keys[nkeys++].kc = kc;
        }
        drain();
    }
    pthread_mutex_unlock(&mu);
    if (error) errno = error; /* Mono's Marshal.GetLastWin32Error reads errno */
    return !error;
}

WINBOOL UnregisterHotKey(HWND h, int id)
{
    WINBOOL r = 0;
    pthread_mutex_lock(&mu);
    for (int i = 0; i < nkeys && !r; i++)
        if (keys[i].w == h && keys[i].id == id) {
            grab(0, keys[i].kc, keys[i].xmods);
            XSync(hk, False);
            keys[i] = keys[--nkeys];
            drain();
            r = 1;
        }
    pthread_mutex_unlock(&mu);
    return r;
}

/* ---- Input and messages ---- */

typedef struct {
    uint32_t type;
    union {
        struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi;
        struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
    };
} INPUT; /* the Win32 x64 layout: 40 bytes */

/* Sends a press or release with XTest when it changes the key's state in map, and records it. */
static void fake_key(Display *d, char *map, KeyCode kc, int down)
{
    if (!kc || pressed(map, kc) == down) return;
    XTestFakeKeyEvent(d, kc, down, CurrentTime);
    map[kc / 8] ^= (char)(1 << (kc % 8));
}

/* Types keyboard inputs with XTest into the focused window; returns how many were sent. Windows
 * repeats the key-down of a key that is down, X drops it: such a key is let go of first. The key-up
 * of the generic Shift, Ctrl or Alt lets go of the left and the right key. */
unsigned SendInput(unsigned count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT)) { errno = ERROR_INVALID_PARAMETER; return 0; }
    Display *d = lock();
    if (!d) return 0;
    char map[32];
    XQueryKeymap(d, map);
    unsigned i = 0;
    for (; i < count && inputs[i].type == 1; i++) {
        unsigned vk = inputs[i].ki.vk;
        KeyCode kc = keycode(d, keysym(vk));
        if (!kc) break;
        fake_key(d, map, kc, 0);
        if (inputs[i].ki.flags & 2) fake_key(d, map, keycode(d, right(vk)), 0);
        else fake_key(d, map, kc, 1);
    }
    XSync(d, False);
    unlock();
    if (i < count) errno = ERROR_INVALID_PARAMETER;
    return i;
}

/* High bit set while the key is down; the generic Shift, Ctrl and Alt are down with either key. */
short GetAsyncKeyState(int vk)
{
    Display *d = lock();
    if (!d) return 0;
    char map[32];
    XQueryKeymap(d, map);
    int down = pressed(map, keycode(d, keysym((unsigned)vk))) || pressed(map, keycode(d, right((unsigned)vk)));
    unlock();
    return down ? (short)0x8000 : 0;
}

/* The name's X atom, shared by every client of the server, mapped into 0xC000-0xFFFF. */
unsigned RegisterWindowMessageW(const WCHAR *name)
{
    if (!name || !*name) return 0;
    char *s = utf8(name);
    Display *d = lock();
    unsigned r = d ? 0xC000 + (unsigned)(XInternAtom(d, s, False) % 0x4000) : 0;
    if (d) unlock();
    free(s);
    return r;
}

/* To one window, or to every window of every top-level (Mono drops windows it does not own). */
WINBOOL PostMessageW(HWND h, unsigned msg, uintptr_t wparam, intptr_t lparam)
{
    Display *d = lock();
    if (!d) return 0;
    if (h == HWND_BROADCAST) {
        Window r, p, *kids = NULL; unsigned n = 0;
        XQueryTree(d, DefaultRootWindow(d), &r, &p, &kids, &n);
        for (unsigned i = 0; i < n; i++) post_tree(d, kids[i], msg, (long)wparam, lparam);
        if (kids) XFree(kids);
    } else if (h) {
        post(d, h, msg, (long)wparam, lparam);
    }
    XSync(d, False);
    WINBOOL r = h == HWND_BROADCAST || (h && !dpy_err); /* a window gone meanwhile spoils no broadcast */
    unlock();
    return r;
}

/* ---- Settings, DWM and COM ---- */

/* X has no switch that turns client-area animation off. */
WINBOOL SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned winini)
{
    (void)param; (void)winini;
    if (action != 0x1042 || !value) return 0; /* SPI_GETCLIENTAREAANIMATION */
    *(WINBOOL *)value = 1;
    return 1;
}

/* X has no cloaking: DWMWA_CLOAKED is always 0. */
HRESULT DwmGetWindowAttribute(HWND h, uint32_t attribute, void *value, uint32_t size)
{
    (void)h;
    if (attribute != 14 || !value || size != sizeof(int)) return (HRESULT)0x80070057; /* E_INVALIDARG */
    *(int *)value = 0;
    return 0;
}

/* No compositor to ask. */
HRESULT DwmSetWindowAttribute(HWND h, uint32_t attribute, const void *value, uint32_t size)
{
    (void)h; (void)attribute; (void)value; (void)size;
    return (HRESULT)0x80263001; /* DWM_E_COMPOSITIONDISABLED */
}

/* No COM server is registered on this machine. */
HRESULT CLSIDFromProgID(const WCHAR *progid, void *clsid)
{
    (void)progid; (void)clsid;
    return (HRESULT)0x800401F3; /* CO_E_CLASSSTRING */
}

HRESULT GetActiveObject(const void *clsid, void *reserved, void **unknown)
{
    (void)clsid; (void)reserved;
    if (unknown) *unknown = NULL;
    return (HRESULT)0x800401E3; /* MK_E_UNAVAILABLE */
}
