/* Stand-in for the two Win32 calls of LCMFirmwareUpdater's first line, GetConsoleWindow
 * (kernel32.dll) and ShowWindow (user32.dll), mapped here by the dllmap in the program's
 * .exe.config. A terminal has no console window to show, so there is no window handle. */
#include <stdint.h>

void *GetConsoleWindow(void)
{
    return 0;
}

int32_t ShowWindow(void *window, int32_t command)
{
    (void)command;
    return window != 0;
}
