/*
 * STAND-IN for the Windows API calls that NewsPlayout makes through DllImport. Outside Windows
 * NewsPlayout.csproj builds this file as libwin32.so, where NewsPlayout.exe.config sends
 * kernel32.dll, user32.dll and dwmapi.dll.
 *   kernel32 SetThreadExecutionState: while the display is required (ES_CONTINUOUS with
 *   ES_DISPLAY_REQUIRED) the X screen saver of $DISPLAY is off; ES_CONTINUOUS alone puts its
 *   earlier time-out back. Answers the state before the call.
 *   user32 GetWindowRect: the X window's place on the root window of $DISPLAY and its size.
 *   dwmapi DwmGetWindowAttribute: X has no desktop window manager frames, so it answers failure.
 */
#include <X11/Xlib.h>
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;

#define ES_DISPLAY_REQUIRED 0x00000002u
#define ES_CONTINUOUS 0x80000000u

static uint32_t state = ES_CONTINUOUS;
static int saved_timeout = -1;

uint32_t SetThreadExecutionState(uint32_t flags)
{
    uint32_t previous = state;
    int timeout, interval, blanking, exposures;
    Display *display;
    if (!(flags & ES_CONTINUOUS)) return previous;
    state = flags;
    display = XOpenDisplay(NULL);
    if (!display) return previous;
    XGetScreenSaver(display, &timeout, &interval, &blanking, &exposures);
    if (flags & ES_DISPLAY_REQUIRED)
    {
        if (saved_timeout < 0) saved_timeout = timeout;
        XSetScreenSaver(display, 0, interval, blanking, exposures);
    }
    else if (saved_timeout >= 0)
    {
        XSetScreenSaver(display, saved_timeout, interval, blanking, exposures);
        saved_timeout = -1;
    }
    XCloseDisplay(display);
    return previous;
}

int GetWindowRect(Window window, RECT *rect)
{
    Display *display = XOpenDisplay(NULL);
    XWindowAttributes attributes;
    Window child;
    int ok;
    if (!display) return 0;
    ok = XGetWindowAttributes(display, window, &attributes)
        && XTranslateCoordinates(display, window, attributes.root, 0, 0, &rect->left, &rect->top, &child);
    if (ok)
    {
        rect->right = rect->left + attributes.width;
        rect->bottom = rect->top + attributes.height;
    }
    XCloseDisplay(display);
    return ok;
}

int32_t DwmGetWindowAttribute(Window window, uint32_t attribute, RECT *rect, uint32_t size)
{
    return (int32_t)0x80004001; /* E_NOTIMPL */
}
