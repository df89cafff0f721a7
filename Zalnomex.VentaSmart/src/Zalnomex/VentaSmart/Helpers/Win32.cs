/*
 * Declares the user32 functions, constants and callback type that the application's window code
 * calls. WinEvent hooks report foreground and focus changes. The window, parent, class and
 * owning-process queries then identify the window an event concerns. A window's text comes either
 * from GetWindowText or from the WM_GETTEXTLENGTH and WM_GETTEXT message pair sent through the
 * StringBuilder overload of SendMessage.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Zalnomex.VentaSmart.Helpers;

/// <summary>
/// Llamadas a user32 que usa la aplicación: ventanas, foco, texto de controles y hooks de WinEvent.
/// </summary>
public static class Win32
{
    /// <summary>
    /// A delegate given to SetWinEventHook must stay referenced until UnhookWinEvent; if the
    /// garbage collector frees it, the next event calls into freed code.
    /// </summary>
    public delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_OBJECT_FOCUS = 0x8005;
    /// <summary>
    /// With this flag the callback runs on the thread that set the hook, and that thread needs a
    /// message loop for the events to arrive.
    /// </summary>
    public const uint WINEVENT_OUTOFCONTEXT = 0x0000;

    public const uint WM_GETTEXT = 0x000D;
    public const uint WM_GETTEXTLENGTH = 0x000E;
    public const uint WM_CLOSE = 0x0010;
    public const uint WM_LBUTTONDOWN = 0x0201;
    public const uint WM_LBUTTONUP = 0x0202;

    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(IntPtr hWinEventHook);

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern IntPtr SetFocus(IntPtr hWnd);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindow(string? lpClassName, string lpWindowName);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// For WM_GETTEXT, wParam is the buffer size in characters including the terminator, and
    /// WM_GETTEXTLENGTH gives the length without it: a text of 10 characters needs a buffer of 11.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, StringBuilder? lParam);
}
