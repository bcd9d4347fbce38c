/* Stand-in for Windows' user32 on X11: the six functions that WindowsApiHelper declares, doing
 * their work on the X display. An hWnd is an X window id. Hotkeys are key grabs on the root
 * window; a press is posted to the registering window as WM_HOTKEY through the ClientMessage
 * that Mono's X11 driver takes as a posted message. Built into libuser32.so beside the exe. */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <sys/select.h>

#define WM_HOTKEY 0x0312
#define MAX_ENTRIES 64

typedef struct { int Left, Top, Right, Bottom; } RECT;
typedef struct { int x, y; } POINT;
typedef struct { unsigned length, flags, showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;

typedef struct { Window hwnd; int id, vk, fsModifiers, keycode; unsigned mods; } HotKey;
typedef struct { Window window; int x, y, width, height; } NormalRect;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *display;
static HotKey hotkeys[MAX_ENTRIES];
static int hotkey_count;
/* The maximized windows, each with the rectangle that ShowWindow(hWnd, 1) puts it back on. */
static NormalRect maximized[MAX_ENTRIES];
static int maximized_count;
static int grab_failed;
static int (*previous_handler)(Display *, XErrorEvent *);

static const unsigned ignored_locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
static const unsigned modifier_mask = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;

/* Errors on this library's own connection (a window that is gone, a key another client holds)
 * make the call fail instead of ending the process; other connections keep their handler. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d != display)
        return previous_handler ? previous_handler(d, e) : 0;
    if (e->error_code == BadAccess)
        grab_failed = 1;
    return 0;
}

static void post_hotkey(XKeyEvent *key)
{
    for (int i = 0; i < hotkey_count; i++) {
        HotKey *h = &hotkeys[i];
        if (h->keycode != (int)key->keycode || h->mods != (key->state & modifier_mask))
            continue;
        XEvent ev = { 0 };
        ev.xclient.type = ClientMessage;
        ev.xclient.window = h->hwnd;
        ev.xclient.message_type = XInternAtom(display, "_SWF_PostMessageAtom", False);
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = (long)h->hwnd;
        ev.xclient.data.l[1] = WM_HOTKEY;
        ev.xclient.data.l[2] = h->id;
        ev.xclient.data.l[3] = ((long)h->vk << 16) | h->fsModifiers;
        XSendEvent(display, h->hwnd, False, NoEventMask, &ev);
        XFlush(display);
    }
}

/* Waits outside the lock; the timeout also picks up events that other calls' round trips have
 * already read into Xlib's queue. */
static void *wait_for_keys(void *unused)
{
    int fd = ConnectionNumber(display);
    for (;;) {
        fd_set fds;
        struct timeval timeout = { 0, 100000 };
        FD_ZERO(&fds);
        FD_SET(fd, &fds);
        select(fd + 1, &fds, NULL, NULL, &timeout);
        pthread_mutex_lock(&lock);
        while (XPending(display)) {
            XEvent ev;
            XNextEvent(display, &ev);
            if (ev.type == KeyPress)
                post_hotkey(&ev.xkey);
        }
        pthread_mutex_unlock(&lock);
    }
    return unused;
}

/* Takes the lock and opens the connection and its thread on first use; NULL when there is no
 * display, with the lock released. */
static Display *lock_display(void)
{
    pthread_mutex_lock(&lock);
    if (!display && (display = XOpenDisplay(NULL))) {
        pthread_t thread;
        previous_handler = XSetErrorHandler(on_error);
        pthread_create(&thread, NULL, wait_for_keys, NULL);
        pthread_detach(thread);
    }
    if (!display)
        pthread_mutex_unlock(&lock);
    return display;
}

static int unlock_with(int result)
{
    XSync(display, False);
    pthread_mutex_unlock(&lock);
    return result;
}

static void grab(HotKey *h, int on)
{
    Window root = DefaultRootWindow(display);
    for (int i = 0; i < 4; i++) {
        if (on)
            XGrabKey(display, h->keycode, h->mods | ignored_locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else
            XUngrabKey(display, h->keycode, h->mods | ignored_locks[i], root);
    }
}

int RegisterHotKey(Window hwnd, int id, int fsModifiers, int vk)
{
    static const KeySym arrows[] = { XK_Left, XK_Up, XK_Right, XK_Down };
    if (vk < 0x25 || vk > 0x28 || !lock_display())
        return 0;
    HotKey h = { hwnd, id, vk, fsModifiers, XKeysymToKeycode(display, arrows[vk - 0x25]), 0 };
    if (fsModifiers & 1) h.mods |= Mod1Mask;
    if (fsModifiers & 2) h.mods |= ControlMask;
    if (fsModifiers & 4) h.mods |= ShiftMask;
    if (fsModifiers & 8) h.mods |= Mod4Mask;
    for (int i = 0; i < hotkey_count; i++)
        if (hotkeys[i].keycode == h.keycode && hotkeys[i].mods == h.mods)
            return unlock_with(0);
    if (hotkey_count == MAX_ENTRIES)
        return unlock_with(0);
    grab_failed = 0;
    grab(&h, 1);
    XSync(display, False);
    if (grab_failed) {
        grab(&h, 0);
        return unlock_with(0);
    }
    hotkeys[hotkey_count++] = h;
    return unlock_with(1);
}

int UnregisterHotKey(Window hwnd, int id)
{
    if (!lock_display())
        return 0;
    for (int i = 0; i < hotkey_count; i++) {
        if (hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            grab(&hotkeys[i], 0);
            hotkeys[i] = hotkeys[--hotkey_count];
            return unlock_with(1);
        }
    }
    return unlock_with(0);
}

Window GetForegroundWindow(void)
{
    Window focus, root, parent, *children;
    unsigned count;
    int revert;
    if (!lock_display())
        return 0;
    XGetInputFocus(display, &focus, &revert);
    root = DefaultRootWindow(display);
    if (focus == None || focus == PointerRoot || focus == root)
        return unlock_with(0);
    while (XQueryTree(display, focus, &root, &parent, &children, &count)) {
        if (children)
            XFree(children);
        if (parent == root)
            break;
        focus = parent;
    }
    unlock_with(0);
    return focus;
}

static int find_maximized(Window window)
{
    for (int i = 0; i < maximized_count; i++)
        if (maximized[i].window == window)
            return i;
    return -1;
}

static void forget_maximized(Window window)
{
    int i = find_maximized(window);
    if (i >= 0)
        maximized[i] = maximized[--maximized_count];
}

static int get_geometry(Window window, NormalRect *m)
{
    Window root;
    unsigned width, height, border, depth;
    m->window = window;
    if (!XGetGeometry(display, window, &root, &m->x, &m->y, &width, &height, &border, &depth))
        return 0;
    m->width = (int)width;
    m->height = (int)height;
    return 1;
}

int GetWindowPlacement(Window hwnd, WINDOWPLACEMENT *wp)
{
    NormalRect normal;
    if (!hwnd || !lock_display())
        return 0;
    int i = find_maximized(hwnd);
    if (i >= 0)
        normal = maximized[i];
    else if (!get_geometry(hwnd, &normal))
        return unlock_with(0);
    wp->showCmd = i >= 0 ? 3 : 1;
    wp->rcNormalPosition.Left = normal.x;
    wp->rcNormalPosition.Top = normal.y;
    wp->rcNormalPosition.Right = normal.x + normal.width;
    wp->rcNormalPosition.Bottom = normal.y + normal.height;
    return unlock_with(1);
}

int ShowWindow(Window hwnd, unsigned nCmdShow)
{
    if (!hwnd || !lock_display())
        return 0;
    int i = find_maximized(hwnd);
    if (nCmdShow == 3 && i < 0 && maximized_count < MAX_ENTRIES) {
        NormalRect normal;
        if (get_geometry(hwnd, &normal)) {
            maximized[maximized_count++] = normal;
            XMoveResizeWindow(display, hwnd, 0, 0, DisplayWidth(display, DefaultScreen(display)),
                              DisplayHeight(display, DefaultScreen(display)));
        }
    } else if (nCmdShow == 1 && i >= 0) {
        NormalRect normal = maximized[i];
        forget_maximized(hwnd);
        XMoveResizeWindow(display, hwnd, normal.x, normal.y, normal.width, normal.height);
    }
    return unlock_with(1);
}

int MoveWindow(Window hwnd, int x, int y, int width, int height, int redraw)
{
    if (!hwnd || !lock_display())
        return 0;
    forget_maximized(hwnd);
    XMoveResizeWindow(display, hwnd, x, y, width, height);
    (void)redraw;
    return unlock_with(1);
}
