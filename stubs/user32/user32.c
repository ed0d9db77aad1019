/* Stand-in for user32.dll's SwitchToThisWindow, which Mono loads as libuser32.so.
   The window is raised by the form's own Activate, so this only reports success. */
int SwitchToThisWindow(void *hWnd, int fAltTab)
{
    return 1;
}
