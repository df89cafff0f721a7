/*
 * Stand-in for the Windows desktop API (user32.dll) and for the point-of-sale program, which can't
 * run here. Built to libuser32.dll.so, the name Mono probes for "user32.dll".
 *
 * It keeps the point of sale's desktop: its windows (one handle per distinct title; controls are
 * children of the window in front), one process id for all of them, the foreground window and the
 * WinEvent hooks set. From the first SetWinEventHook on, one reader thread plays the lines appended
 * to pos-events.txt in the working folder (lines already there are past), in order, each once:
 *   window <title>  that window comes to the front: EVENT_SYSTEM_FOREGROUND to the hooks that take it;
 *   focus <text>    the focus moves to a control of the window in front holding that text:
 *                   EVENT_OBJECT_FOCUS to the hooks of that process.
 * On Windows these callbacks come on the hooking thread's message loop; here the reader thread
 * calls them, one at a time, and ends when no hook is left. The other functions answer as a desktop
 * with no other windows.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef void *HWND;
typedef void *HANDLE;
typedef void (*WINEVENTPROC)(HANDLE hook, uint32_t event, HWND hwnd, int32_t idObject, int32_t idChild, uint32_t thread, uint32_t time);

#define EVENT_SYSTEM_FOREGROUND 0x0003
#define EVENT_OBJECT_FOCUS 0x8005
#define OBJID_CLIENT (-4)
#define POS_PROCESS_ID 4194400u /* above Linux's largest process id, so no real process has it */
#define POS_THREAD_ID 1u
#define MAX_WINDOWS 1024
#define MAX_HOOKS 64

struct window { char *text; int parent; };                 /* parent: index + 1, 0 for a top window */
struct hook { int used; uint32_t eventMin, eventMax, process; WINEVENTPROC proc; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct window windows[MAX_WINDOWS];
static int windowCount;
static int foreground;                                      /* index + 1, 0 for none */
static struct hook hooks[MAX_HOOKS];
static int readerStarted;

static HWND handle_of(int index) { return (HWND)(uintptr_t)(0x10000 + 0x10 * index); }
static HANDLE hook_handle(int index) { return (HANDLE)(uintptr_t)(0x70000 + index); }

/* index + 1 of a handle of this desktop, 0 for any other */
static int index_of(HWND hwnd)
{
    uintptr_t value = (uintptr_t)hwnd;
    if (value < 0x10010 || (value - 0x10000) % 0x10 != 0) return 0;
    int index = (int)((value - 0x10000) / 0x10);
    return index <= windowCount ? index : 0;
}

/* index + 1 of the window with that text and parent, added when new */
static int find_or_add(const char *text, int parent)
{
    for (int i = 0; i < windowCount; i++)
        if (windows[i].parent == parent && strcmp(windows[i].text, text) == 0) return i + 1;
    if (windowCount == MAX_WINDOWS) return 0;
    windows[windowCount].text = strdup(text);
    windows[windowCount].parent = parent;
    return ++windowCount;
}

/* Calls each hook that takes the event from the point of sale; the lock is not held during a call. */
static void raise_event(uint32_t event, int window)
{
    for (int i = 0; i < MAX_HOOKS; i++)
    {
        pthread_mutex_lock(&lock);
        struct hook h = hooks[i];
        pthread_mutex_unlock(&lock);
        if (h.used && h.eventMin <= event && event <= h.eventMax && (h.process == 0 || h.process == POS_PROCESS_ID))
            h.proc(hook_handle(i), event, handle_of(window), OBJID_CLIENT, 0, POS_THREAD_ID, (uint32_t)time(NULL));
    }
}

static void play(char *line)
{
    size_t length = strlen(line);
    while (length > 0 && (line[length - 1] == '\r' || line[length - 1] == ' ')) line[--length] = 0;
    if (strncmp(line, "window ", 7) == 0)
    {
        pthread_mutex_lock(&lock);
        int window = find_or_add(line + 7, 0);
        if (window) foreground = window;
        pthread_mutex_unlock(&lock);
        if (window) raise_event(EVENT_SYSTEM_FOREGROUND, window);
    }
    else if (strncmp(line, "focus ", 6) == 0)
    {
        pthread_mutex_lock(&lock);
        int control = foreground ? find_or_add(line + 6, foreground) : 0;
        pthread_mutex_unlock(&lock);
        if (control) raise_event(EVENT_OBJECT_FOCUS, control);
    }
}

static void *reader(void *start)
{
    struct stat info;
    off_t offset = (off_t)(intptr_t)start;
    char line[4096];
    for (;;)
    {
        usleep(100 * 1000);
        /* With no hook left the reader ends, so that it keeps no program from exiting. */
        pthread_mutex_lock(&lock);
        int hooked = 0;
        for (int i = 0; i < MAX_HOOKS; i++) hooked |= hooks[i].used;
        if (!hooked) readerStarted = 0;
        pthread_mutex_unlock(&lock);
        if (!hooked) return NULL;
        if (stat("pos-events.txt", &info) != 0 || info.st_size == offset) continue;
        if (info.st_size < offset) offset = 0;
        FILE *file = fopen("pos-events.txt", "r");
        if (!file) continue;
        fseeko(file, offset, SEEK_SET);
        /* Only whole lines are played; a line still being written waits for its end. */
        while (fgets(line, sizeof line, file) && strchr(line, '\n'))
        {
            offset += strlen(line);
            *strchr(line, '\n') = 0;
            play(line);
        }
        fclose(file);
    }
    return NULL;
}

HANDLE SetWinEventHook(uint32_t eventMin, uint32_t eventMax, HANDLE hmod, WINEVENTPROC proc, uint32_t idProcess, uint32_t idThread, uint32_t flags)
{
    pthread_mutex_lock(&lock);
    int index = 0;
    while (index < MAX_HOOKS && hooks[index].used) index++;
    if (index < MAX_HOOKS) hooks[index] = (struct hook){ 1, eventMin, eventMax, idProcess, proc };
    if (!readerStarted)
    {
        /* The lines already in the file when the reader starts are past. */
        struct stat info;
        intptr_t start = stat("pos-events.txt", &info) == 0 ? (intptr_t)info.st_size : 0;
        pthread_t thread;
        readerStarted = pthread_create(&thread, NULL, reader, (void *)start) == 0;
    }
    pthread_mutex_unlock(&lock);
    return index < MAX_HOOKS ? hook_handle(index) : 0;
}

int UnhookWinEvent(HANDLE hook)
{
    intptr_t index = (intptr_t)hook - 0x70000;
    pthread_mutex_lock(&lock);
    int removed = index >= 0 && index < MAX_HOOKS && hooks[index].used;
    if (removed) hooks[index].used = 0;
    pthread_mutex_unlock(&lock);
    return removed;
}

HWND GetForegroundWindow(void)
{
    pthread_mutex_lock(&lock);
    HWND hwnd = foreground ? handle_of(foreground) : 0;
    pthread_mutex_unlock(&lock);
    return hwnd;
}

int SetForegroundWindow(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    int window = index_of(hwnd);
    if (window) foreground = window;
    pthread_mutex_unlock(&lock);
    return window != 0;
}

uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *processId)
{
    pthread_mutex_lock(&lock);
    int known = index_of(hwnd) != 0;
    pthread_mutex_unlock(&lock);
    if (processId) *processId = known ? POS_PROCESS_ID : 0;
    return known ? POS_THREAD_ID : 0;
}

HWND GetParent(HWND hwnd)
{
    pthread_mutex_lock(&lock);
    int window = index_of(hwnd);
    HWND parent = window && windows[window - 1].parent ? handle_of(windows[window - 1].parent) : 0;
    pthread_mutex_unlock(&lock);
    return parent;
}

/* The window's text, from UTF-8 to UTF-16, cut to max - 1 units; returns the units copied. */
int GetWindowTextW(HWND hwnd, uint16_t *text, int max)
{
    if (!text || max <= 0) return 0;
    int count = 0;
    pthread_mutex_lock(&lock);
    int window = index_of(hwnd);
    const unsigned char *s = window ? (const unsigned char *)windows[window - 1].text : (const unsigned char *)"";
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        int units = c > 0xFFFF ? 2 : 1;
        if (count + units > max - 1) break;
        if (units == 2)
        {
            text[count++] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10));
            text[count++] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
        }
        else text[count++] = (uint16_t)c;
    }
    pthread_mutex_unlock(&lock);
    text[count] = 0;
    return count;
}

HWND SetFocus(HWND hwnd) { return 0; }
int GetClassNameW(HWND hwnd, uint16_t *text, int max) { if (text && max > 0) text[0] = 0; return 0; }
HWND FindWindowW(const uint16_t *className, const uint16_t *windowName) { return 0; }
intptr_t SendMessageW(HWND hwnd, uint32_t msg, uintptr_t wParam, intptr_t lParam) { return 0; }
int GetWindowRect(HWND hwnd, void *rect) { return 0; }
int GetClientRect(HWND hwnd, void *rect) { return 0; }
int SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags) { return 0; }
int AnimateWindow(HWND hwnd, int time, int flags) { return 0; }

/* The same functions under the names without the W suffix. */
int GetWindowText(HWND, uint16_t *, int) __attribute__((alias("GetWindowTextW")));
int GetClassName(HWND, uint16_t *, int) __attribute__((alias("GetClassNameW")));
HWND FindWindow(const uint16_t *, const uint16_t *) __attribute__((alias("FindWindowW")));
intptr_t SendMessage(HWND, uint32_t, uintptr_t, intptr_t) __attribute__((alias("SendMessageW")));
