/*
 * Stand-in for the Windows desktop API (user32.dll), built to libuser32.dll.so, the name Mono
 * probes for "user32.dll". It exports the user32 functions the main app calls on the paths that
 * run here; each answers as a desktop with no other program's windows: no foreground window, no
 * window found, empty texts, no hook.
 */
#include <stdint.h>

typedef void *HWND;
typedef void *HANDLE;

HANDLE SetWinEventHook(uint32_t eventMin, uint32_t eventMax, HANDLE hmod, void *proc, uint32_t idProcess, uint32_t idThread, uint32_t flags) { return 0; }
int UnhookWinEvent(HANDLE hook) { return 0; }
HWND GetForegroundWindow(void) { return 0; }
int SetForegroundWindow(HWND hwnd) { return 0; }
HWND SetFocus(HWND hwnd) { return 0; }
uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *processId) { if (processId) *processId = 0; return 0; }
HWND GetParent(HWND hwnd) { return 0; }
int GetWindowTextW(HWND hwnd, uint16_t *text, int max) { if (text && max > 0) text[0] = 0; return 0; }
int GetClassNameW(HWND hwnd, uint16_t *text, int max) { if (text && max > 0) text[0] = 0; return 0; }
uint32_t GetWindowModuleFileNameW(HWND hwnd, uint16_t *text, uint32_t max) { if (text && max > 0) text[0] = 0; return 0; }
HWND FindWindowW(const uint16_t *className, const uint16_t *windowName) { return 0; }
intptr_t SendMessageW(HWND hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam) { return 0; }
int GetWindowRect(HWND hwnd, void *rect) { return 0; }
int GetClientRect(HWND hwnd, void *rect) { return 0; }
int SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
int AnimateWindow(HWND hwnd, int time, int flags) { return 0; }

/* The same functions under the names without the W suffix. */
int GetWindowText(HWND, uint16_t *, int) __attribute__((alias("GetWindowTextW")));
int GetClassName(HWND, uint16_t *, int) __attribute__((alias("GetClassNameW")));
uint32_t GetWindowModuleFileName(HWND, uint16_t *, uint32_t) __attribute__((alias("GetWindowModuleFileNameW")));
HWND FindWindow(const uint16_t *, const uint16_t *) __attribute__((alias("FindWindowW")));
intptr_t SendMessage(HWND, uint32_t, uintptr_t, intptr_t) __attribute__((alias("SendMessageW")));
