/* Stand-in for Windows' user32.dll over the X server (Xvfb here), for DecNowGuard under Mono.
   A window handle is the X id of a top-level window; the disabled state is the window's
   WIN32_DISABLED property, so that every process sees it. Only the calls the guard makes. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/XRes.h>
#include <stdint.h>

typedef int (*EnumProc)(intptr_t window, intptr_t state);
typedef struct { int left, top, right, bottom; } Rect;

static Display *display;
static int failed;
static int (*previous)(Display *, XErrorEvent *);

static int ignore(Display *d, XErrorEvent *e) { (void)d; (void)e; failed = 1; return 0; }

/* X errors for a window that has just closed set failed instead of ending the process. */
static Display *begin(void) {
  if (!display) display = XOpenDisplay(NULL);
  XSync(display, False);
  failed = 0;
  previous = XSetErrorHandler(ignore);
  return display;
}

static int end(int result) {
  XSync(display, False);
  XSetErrorHandler(previous);
  return failed ? 0 : result;
}

static Atom disabled(void) { return XInternAtom(display, "WIN32_DISABLED", False); }

int IsWindow(intptr_t window) {
  XWindowAttributes a;
  return window && end(XGetWindowAttributes(begin(), window, &a) != 0);
}

int IsWindowVisible(intptr_t window) {
  XWindowAttributes a;
  return window && end(XGetWindowAttributes(begin(), window, &a) != 0 && a.map_state == IsViewable);
}

int IsWindowEnabled(intptr_t window) {
  Atom type = None; int format; unsigned long count, left; unsigned char *data = NULL;
  if (!IsWindow(window)) return 0;
  XGetWindowProperty(begin(), window, disabled(), 0, 1, False, AnyPropertyType, &type, &format, &count, &left, &data);
  if (data) XFree(data);
  return end(type == None);
}

int EnableWindow(intptr_t window, int enabled) {
  int was = IsWindow(window) && !IsWindowEnabled(window);
  long one = 1;
  if (enabled) XDeleteProperty(begin(), window, disabled());
  else XChangeProperty(begin(), window, disabled(), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&one, 1);
  end(0);
  return was;
}

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *pid) {
  XResClientIdSpec spec = { window, XRES_CLIENT_ID_PID_MASK };
  XResClientIdValue *ids = NULL;
  long count = 0, i;
  *pid = 0;
  if (!IsWindow(window)) return 0;
  XResQueryClientIds(begin(), 1, &spec, &count, &ids);
  for (i = 0; i < count; i++) if (XResGetClientPid(&ids[i]) > 0) *pid = XResGetClientPid(&ids[i]);
  XResClientIdsDestroy(count, ids);
  return end(*pid);
}

intptr_t GetWindow(intptr_t window, uint32_t relation) {
  Window owner = 0;
  if (relation != 4 || !IsWindow(window)) return 0;
  if (!XGetTransientForHint(begin(), window, &owner)) owner = 0;
  return end(owner);
}

int GetWindowRect(intptr_t window, Rect *rect) {
  XWindowAttributes a; Window child;
  int x = 0, y = 0;
  Display *d = begin();
  if (!window || !XGetWindowAttributes(d, window, &a) ||
      !XTranslateCoordinates(d, window, a.root, -a.border_width, -a.border_width, &x, &y, &child)) a.width = a.height = 0;
  rect->left = x; rect->top = y; rect->right = x + a.width; rect->bottom = y + a.height;
  return end(a.width > 0);
}

intptr_t GetForegroundWindow(void) {
  Window focus, root, parent, *children; int state; unsigned int n;
  XGetInputFocus(begin(), &focus, &state);
  while (focus > PointerRoot && XQueryTree(display, focus, &root, &parent, &children, &n)) {
    if (children) XFree(children);
    if (parent == root) break;
    focus = parent;
  }
  return end(focus > PointerRoot ? focus : 0);
}

int EnumWindows(EnumProc callback, intptr_t state) {
  Window root, parent, *children = NULL; unsigned int n, i;
  int listed = end(XQueryTree(begin(), DefaultRootWindow(display), &root, &parent, &children, &n));
  for (i = 0; listed && i < n && callback(children[i], state); i++) { }
  if (children) XFree(children);
  return listed;
}
