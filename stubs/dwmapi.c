/*
 * Stand-in for Windows' dwmapi.dll, built as libdwmapi.so for Mono. Janela only asks the desktop
 * window manager for a dark title bar; there is none here, so the call just answers S_OK.
 */
int DwmSetWindowAttribute(void *hwnd, int attr, const void *value, int size)
{
    (void)hwnd; (void)attr; (void)value; (void)size;
    return 0;
}
