/* Stand-in for Windows' user32.dll: one window whose style, place and size the calls read and
   write, so that the program's window calls run on this machine. Built by user32.targets. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

#define GWL_STYLE (-16)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define WS_OVERLAPPEDWINDOW 0x00CF0000

static int32_t style = WS_OVERLAPPEDWINDOW;
static RECT rect = { 0, 0, 1920, 1080 };

void *GetActiveWindow(void) { return (void *)1; }

int32_t GetWindowLong(void *hwnd, int32_t index) {
    (void)hwnd;
    return index == GWL_STYLE ? style : 0;
}

/* Returns the value it replaces, as Windows does. */
int32_t SetWindowLong(void *hwnd, int32_t index, int32_t value) {
    (void)hwnd;
    int32_t old = GetWindowLong(hwnd, index);
    if (index == GWL_STYLE) style = value;
    return old;
}

int32_t SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags) {
    (void)hwnd;
    (void)after;
    int32_t w = rect.right - rect.left, h = rect.bottom - rect.top;
    if (!(flags & SWP_NOMOVE)) { rect.left = x; rect.top = y; }
    if (!(flags & SWP_NOSIZE)) { w = cx; h = cy; }
    rect.right = rect.left + w;
    rect.bottom = rect.top + h;
    return 1;
}

/* Not called by the program: how its caller reads back what the window became. */
int32_t GetWindowRect(void *hwnd, RECT *out) {
    (void)hwnd;
    *out = rect;
    return 1;
}
