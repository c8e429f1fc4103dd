/*
 * Stand-in for the Windows window-manager calls (user32.dll) that MainForm makes outside its
 * try blocks, so that ValvoTix runs under Mono on Linux, where Mono's own Windows Forms manages
 * the windows. Built as libuser32.so next to ValvoTix.exe. No window is ever reported as
 * maximised or minimised by the window manager, the frame has no extra thickness, position
 * requests are left to Mono and no window rectangle is known.
 */
typedef struct { int left, top, right, bottom; } RECT;

int GetSystemMetrics(int index) { (void)index; return 0; }
int IsZoomed(void *hwnd) { (void)hwnd; return 0; }
int IsIconic(void *hwnd) { (void)hwnd; return 0; }
int GetWindowRect(void *hwnd, RECT *rect) { (void)hwnd; (void)rect; return 0; }
int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    (void)hwnd; (void)after; (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    return 1;
}
