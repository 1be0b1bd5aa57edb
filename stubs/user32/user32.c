/*
 * Stand-in for Windows' window manager (user32.dll) under Mono on Linux.
 * Mono loads it as libuser32.dll.so from the exe's folder or LD_LIBRARY_PATH. It carries the entry
 * points that the programs import; it reports no windows and changes none.
 */
#include <stdint.h>

typedef int (*EnumWindowsProc)(void *hWnd, intptr_t lParam);

intptr_t SendMessage(void *hWnd, int msg, intptr_t wParam, void *lParam) { return 0; }

int EnumWindows(EnumWindowsProc enumProc, intptr_t lParam) { return 1; }

int IsWindowVisible(void *hWnd) { return 0; }

uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *processId)
{
    if (processId)
        *processId = 0;
    return 0;
}

int ShowWindow(void *hWnd, int nCmdShow) { return 0; }

int GetClassName(void *hWnd, char *className, int maxCount)
{
    if (className && maxCount > 0)
        className[0] = 0;
    return 0;
}
