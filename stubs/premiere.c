/* Plain stand-in for Adobe Premiere Pro, built as "Adobe Premiere Pro.exe": one visible top-level
   X window that takes the input focus and stays until the process is killed. With --dialog it also
   opens a small dialog owned by that window and disables the main window through user32.c's
   EnableWindow, as a modal dialog does in Premiere. It prints the main window's id, and the dialog's, once shown. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

int EnableWindow(intptr_t window, int enabled);

static Window open_window(Display *display, int x, int y, unsigned int width, unsigned int height) {
  XEvent event;
  Window window = XCreateSimpleWindow(display, DefaultRootWindow(display), x, y, width, height, 0, 0,
    WhitePixel(display, DefaultScreen(display)));
  XSelectInput(display, window, StructureNotifyMask);
  XMapWindow(display, window);
  do XNextEvent(display, &event); while (event.type != MapNotify);
  return window;
}

int main(int argc, char **argv) {
  XEvent event;
  Display *display = XOpenDisplay(NULL);
  Window main, dialog;
  if (!display) return 1;
  main = open_window(display, 100, 80, 800, 500);
  XStoreName(display, main, "Adobe Premiere Pro");
  XSetInputFocus(display, main, RevertToParent, CurrentTime);
  printf("%lu", main);
  if (argc > 1 && strcmp(argv[1], "--dialog") == 0) {
    dialog = XCreateSimpleWindow(display, DefaultRootWindow(display), 300, 250, 400, 150, 0, 0, 0);
    XSetTransientForHint(display, dialog, main);
    XMapWindow(display, dialog);
    XSync(display, False);
    EnableWindow(main, 0);
    printf(" %lu", dialog);
  }
  printf("\n");
  fflush(stdout);
  for (;;) XNextEvent(display, &event);
}
