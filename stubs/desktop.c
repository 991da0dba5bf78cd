/*
 * Stand-in for the parts of Windows' user32.dll and shell32.dll that src/WindowCaption.cs calls,
 * built once under each name. It is not Windows: it keeps a plain desktop in the text file named
 * by DESKTOP_FILE, read afresh on every call and rewritten whole when a window changes. Every call
 * works on its own copy of the file, so the helper's two threads share no state here. Records:
 *   monitor HANDLE LEFT TOP RIGHT BOTTOM WORKLEFT WORKTOP WORKRIGHT WORKBOTTOM  (first is primary)
 *   window HANDLE PROCESS CLASS STYLE LEFT TOP RIGHT BOTTOM VISIBLE MAXIMIZED PARENT  (topmost first)
 *   appbar MONITOR EDGE WINDOW
 *   foreground HANDLE
 *   cursor X Y
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_LINES 64
#define BORDER 8
#define CAPTION_HEIGHT 23
#define WS_CAPTION 0x00c00000u
#define WS_THICKFRAME 0x00040000u

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t size; RECT bounds, work; int32_t flags; } MONITORINFO;
typedef struct {
  int32_t size;
  intptr_t window;
  uint32_t message, edge;
  RECT bounds;
  intptr_t param;
} APPBARDATA;

typedef struct {
  long long handle, parent;
  unsigned process, style;
  char name[64];
  RECT rect;
  int visible, maximized, line;
} Window;

typedef struct { long long handle; RECT bounds, work; } Monitor;

typedef struct {
  char lines[MAX_LINES][256];
  int line_count, window_count, monitor_count, appbar_count, has_cursor;
  Window windows[MAX_LINES];
  Monitor monitors[MAX_LINES];
  long long appbars[MAX_LINES][3];
  long long foreground;
  POINT cursor;
} Desktop;

/* An unset or unreadable file is an empty desktop. */
static void load(Desktop *d) {
  memset(d, 0, sizeof *d);
  const char *path = getenv("DESKTOP_FILE");
  FILE *file = path ? fopen(path, "r") : NULL;
  if (!file) return;
  while (d->line_count < MAX_LINES && fgets(d->lines[d->line_count], 256, file)) {
    char *text = d->lines[d->line_count];
    text[strcspn(text, "\r\n")] = 0;
    Window *w = &d->windows[d->window_count];
    Monitor *m = &d->monitors[d->monitor_count];
    long long *bar = d->appbars[d->appbar_count];
    if (sscanf(text, "window %lld %u %63s %x %d %d %d %d %d %d %lld", &w->handle, &w->process, w->name,
               &w->style, &w->rect.left, &w->rect.top, &w->rect.right, &w->rect.bottom, &w->visible,
               &w->maximized, &w->parent) == 11) {
      w->line = d->line_count;
      d->window_count++;
    } else if (sscanf(text, "monitor %lld %d %d %d %d %d %d %d %d", &m->handle, &m->bounds.left,
                      &m->bounds.top, &m->bounds.right, &m->bounds.bottom, &m->work.left, &m->work.top,
                      &m->work.right, &m->work.bottom) == 9) {
      d->monitor_count++;
    } else if (sscanf(text, "appbar %lld %lld %lld", &bar[0], &bar[1], &bar[2]) == 3) {
      d->appbar_count++;
    } else if (sscanf(text, "cursor %d %d", &d->cursor.x, &d->cursor.y) == 2) {
      d->has_cursor = 1;
    } else {
      sscanf(text, "foreground %lld", &d->foreground);
    }
    d->line_count++;
  }
  fclose(file);
}

/* Writes every line back, the changed window's in place, through a temporary file and a rename so
   that a reader never sees half a file. */
static int save(Desktop *d, Window *w) {
  const char *path = getenv("DESKTOP_FILE");
  char temporary[4096];
  if (!path || snprintf(temporary, sizeof temporary, "%s.tmp", path) >= (int)sizeof temporary) return 0;
  snprintf(d->lines[w->line], 256, "window %lld %u %s %08x %d %d %d %d %d %d %lld", w->handle, w->process,
           w->name, w->style, w->rect.left, w->rect.top, w->rect.right, w->rect.bottom, w->visible,
           w->maximized, w->parent);
  FILE *file = fopen(temporary, "w");
  if (!file) return 0;
  for (int i = 0; i < d->line_count; i++) fprintf(file, "%s\n", d->lines[i]);
  return fclose(file) == 0 && rename(temporary, path) == 0;
}

static Window *find_window(Desktop *d, intptr_t handle) {
  for (int i = 0; handle && i < d->window_count; i++)
    if (d->windows[i].handle == handle) return &d->windows[i];
  return NULL;
}

static Monitor *find_monitor(Desktop *d, intptr_t handle) {
  for (int i = 0; handle && i < d->monitor_count; i++)
    if (d->monitors[i].handle == handle) return &d->monitors[i];
  return NULL;
}

/* Border and caption sizes that the style gives: the client area lies inside them. */
static int border(Window *w) { return (w->style & WS_THICKFRAME) ? BORDER : 0; }
static int caption(Window *w) { return (w->style & WS_CAPTION) == WS_CAPTION ? CAPTION_HEIGHT : 0; }

/* Processes here are single-threaded, so the thread id is the process id, as for a main thread on
   Linux. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  *process = w ? w->process : 0;
  return *process;
}

int32_t GetWindowLong(intptr_t window, int32_t index) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  return w && index == -16 ? (int32_t)w->style : 0;
}

int32_t SetWindowLong(intptr_t window, int32_t index, int32_t value) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w || index != -16) return 0;
  uint32_t previous = w->style;
  w->style = (uint32_t)value;
  return save(&d, w) ? (int32_t)previous : 0;
}

/* SWP_NOSIZE (1) keeps the size and SWP_NOMOVE (2) the position; other flags change nothing here. */
int SetWindowPos(intptr_t window, intptr_t after, int x, int y, int width, int height, uint32_t flags) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w) return 0;
  RECT old = w->rect;
  if (!(flags & 2)) { w->rect.left = x; w->rect.top = y; }
  w->rect.right = w->rect.left + ((flags & 1) ? old.right - old.left : width);
  w->rect.bottom = w->rect.top + ((flags & 1) ? old.bottom - old.top : height);
  return save(&d, w);
}

int GetWindowRect(intptr_t window, RECT *rect) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w) return 0;
  *rect = w->rect;
  return 1;
}

int GetClientRect(intptr_t window, RECT *rect) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w) return 0;
  rect->left = rect->top = 0;
  rect->right = w->rect.right - w->rect.left - 2 * border(w);
  rect->bottom = w->rect.bottom - w->rect.top - 2 * border(w) - caption(w);
  return 1;
}

int ClientToScreen(intptr_t window, POINT *point) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w) return 0;
  point->x += w->rect.left + border(w);
  point->y += w->rect.top + border(w) + caption(w);
  return 1;
}

static long long overlap(RECT a, RECT b) {
  long long width = (a.right < b.right ? a.right : b.right) - (a.left > b.left ? a.left : b.left);
  long long height = (a.bottom < b.bottom ? a.bottom : b.bottom) - (a.top > b.top ? a.top : b.top);
  return width > 0 && height > 0 ? width * height : 0;
}

/* The monitor that the window overlaps most, else the first one. */
intptr_t MonitorFromWindow(intptr_t window, uint32_t flags) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w || d.monitor_count == 0) return 0;
  Monitor *best = &d.monitors[0];
  for (int i = 1; i < d.monitor_count; i++)
    if (overlap(w->rect, d.monitors[i].bounds) > overlap(w->rect, best->bounds)) best = &d.monitors[i];
  return (intptr_t)best->handle;
}

int GetMonitorInfo(intptr_t monitor, MONITORINFO *info) {
  Desktop d;
  load(&d);
  Monitor *m = find_monitor(&d, monitor);
  if (!m) return 0;
  info->bounds = m->bounds;
  info->work = m->work;
  info->flags = m == &d.monitors[0] ? 1 : 0;
  return 1;
}

/* Copies the class name as UTF-16 and gives the number of characters copied. */
int GetClassName(intptr_t window, uint16_t *name, int length) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w || length <= 0) return 0;
  int count = 0;
  for (; w->name[count] && count < length - 1; count++) name[count] = (unsigned char)w->name[count];
  name[count] = 0;
  return count;
}

intptr_t GetForegroundWindow(void) {
  Desktop d;
  load(&d);
  return (intptr_t)d.foreground;
}

/* The topmost visible window whose rectangle holds the point. */
intptr_t WindowFromPoint(POINT point) {
  Desktop d;
  load(&d);
  for (int i = 0; i < d.window_count; i++) {
    RECT r = d.windows[i].rect;
    if (d.windows[i].visible && point.x >= r.left && point.x < r.right && point.y >= r.top && point.y < r.bottom)
      return (intptr_t)d.windows[i].handle;
  }
  return 0;
}

/* Only GA_ROOT (2) is asked for: parents are followed to the top-level window. */
intptr_t GetAncestor(intptr_t window, uint32_t flags) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  if (!w || flags != 2) return 0;
  for (int steps = 0; w->parent && steps < MAX_LINES; steps++) {
    Window *parent = find_window(&d, (intptr_t)w->parent);
    if (!parent) break;
    w = parent;
  }
  return (intptr_t)w->handle;
}

int GetCursorPos(POINT *point) {
  Desktop d;
  load(&d);
  if (!d.has_cursor) return 0;
  *point = d.cursor;
  return 1;
}

int IsWindowVisible(intptr_t window) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  return w && w->visible;
}

int IsZoomed(intptr_t window) {
  Desktop d;
  load(&d);
  Window *w = find_window(&d, window);
  return w && w->maximized;
}

/* ABM_GETAUTOHIDEBAREX (0x0b): the auto-hide bar on the asked edge of the monitor whose bounds are
   the given rectangle. */
intptr_t SHAppBarMessage(uint32_t message, APPBARDATA *data) {
  Desktop d;
  load(&d);
  if (message != 0x0b) return 0;
  for (int i = 0; i < d.appbar_count; i++) {
    Monitor *m = find_monitor(&d, (intptr_t)d.appbars[i][0]);
    if (m && d.appbars[i][1] == data->edge && !memcmp(&m->bounds, &data->bounds, sizeof(RECT)))
      return (intptr_t)d.appbars[i][2];
  }
  return 0;
}
