/*
 * STAND-IN for the Windows API calls that NewsPlayout makes through DllImport. Outside Windows
 * NewsPlayout.csproj builds this file as libkernel32.so, where Mono looks for kernel32.dll.
 *   kernel32 SetThreadExecutionState: while the display is required (ES_CONTINUOUS with
 *   ES_DISPLAY_REQUIRED) the X screen saver of $DISPLAY is off; ES_CONTINUOUS alone puts its
 *   earlier time-out back. Answers the state before the call.
 */
#include <X11/Xlib.h>
#include <stdint.h>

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
