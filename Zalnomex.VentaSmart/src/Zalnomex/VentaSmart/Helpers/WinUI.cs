/*
 * Static helpers that inspect and drive windows, usually of other processes, through Win32 calls
 * and UI Automation. They resolve process ids, parent chains, titles, class names and control
 * text, and they bring windows to the foreground. GetControlElemtInfo gets an element from
 * GetElementUIAtomationFor and reads its Value pattern to fill a ControlElementInfo. Failures in
 * UI Automation calls are logged and returned as null, and the ord argument only tags the log
 * lines.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using NLog;
using Zalnomex.VentaSmart.Models;
using static Zalnomex.VentaSmart.Helpers.Win32;
using UIA = Interop.UIAutomationClient;

namespace Zalnomex.VentaSmart.Helpers;

internal class WinUI
{
    private static Logger _logger = LogManager.GetCurrentClassLogger();

    public static IntPtr GetProcessId(IntPtr hwnd)
    {
        GetWindowThreadProcessId(hwnd, out uint pid);
        // The process id comes back in an IntPtr, so callers cast it to int, as
        // GetControlMainModuleFile does.
        return (IntPtr)pid;
    }

    public static bool IsChildWindow(IntPtr parentHwnd, IntPtr childHwnd)
    {
        // Walks up the GetParent chain until a zero handle, so any ancestor matches, not only the
        // direct parent.
        IntPtr currentParent = GetParent(childHwnd);
        while (currentParent != IntPtr.Zero)
        {
            if (currentParent == parentHwnd)
            {
                return true;
            }
            currentParent = GetParent(currentParent);
        }
        return false;
    }

    public static string GetWindowTitle(IntPtr hwnd)
    {
        StringBuilder sb = new StringBuilder(256);
        // The buffer holds 256 characters, so longer titles are cut off; a result of 0, meaning no
        // title or an error, gives an empty string.
        int result = GetWindowText(hwnd, sb, 256);
        if (result > 0)
        {
            return sb.ToString();
        }

        return string.Empty;
    }

    public static bool IsWindowInForeground(IntPtr hwnd)
    {
        var hwndForeground = GetForegroundWindow();

        return hwnd == hwndForeground;
    }

    public static ControlElementInfo? GetControlElemtInfo(IntPtr hnwd, int ord = -1)
    {
        UIA.IUIAutomationElement? uielement;
        uielement = GetElementUIAtomationFor(hnwd, ord);
        if (uielement == null)
        {
            _logger.Warn($"[{ord}] no get element ui for hwnd '{hnwd}'");
            return null;
        }

        object? pattern = null;
        try
        {
            // A Value pattern the element does not support gives null rather than an exception,
            // and Value then stays empty.
            pattern = uielement.GetCurrentPattern(UIA.UIA_PatternIds.UIA_ValuePatternId);
        }
        catch (Exception ex)
        {
            _logger.Error($"[{ord}] no get pattern ui for element '{uielement.CurrentClassName}': {ex.Message}");
            return null;
        }

        try
        {
            string value = string.Empty;
            if (pattern != null)
            {
                value = ((UIA.IUIAutomationValuePattern)pattern).CurrentValue;
            }
            ControlElementInfo elementInfo = new ControlElementInfo
            {
                ControlType = uielement.CurrentControlType,
                Name = uielement.CurrentName,
                ClassName = uielement.CurrentClassName,
                ItemType = uielement.CurrentItemType,
                Value = value,
                AutomationId = uielement.CurrentAutomationId,
                NativeWindowHandle = uielement.CurrentNativeWindowHandle
            };
            return elementInfo;
        }
        catch (Exception ex)
        {
            _logger.Error($"[{ord}] no return ui info for element '{hnwd}': {ex.Message}");
            return null;
        }
    }

    internal static bool SetForegroundWindowWithRetry(IntPtr hwndMain)
    {
        // Returns early when the window is already in front, so no SetForegroundWindow call is
        // made.
        if (WinUI.IsWindowInForeground(hwndMain))
        {
            return true;
        }

        const int maxTries = 3;

        // Up to three attempts run back to back with no delay.
        for (int i = 0; i < maxTries; i++)
        {
            if (SetForegroundWindow(hwndMain))
            {
                _logger.Debug("ventana en primer plano establecida por SetForegroundWindow");
                return true;
            }
            _logger.Info($"No se pudo establecer en 1er plano la ventana principal, reintento {i + 1}/{maxTries}");
        }
        _logger.Warn($"No se pudo establecer en 1er plano la ventana principal");
        return false;
    }

    public static UIA.IUIAutomationElement? GetElementUIAtomationFor(IntPtr hwnd, int ord = -1)
    {
        UIA.CUIAutomation uiAutomation;
        try
        {
            // A new automation object is created on every call, and any COM failure is logged and
            // returns null.
            uiAutomation = new UIA.CUIAutomation();

            return uiAutomation.ElementFromHandle(hwnd);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, $"[{ord}] Error al obtener el elemento UIAtomation {hwnd}.");
            return null;
        }
    }

    public static string GetControlText(IntPtr hWnd)
    {
        // Obtiene la longitud del texto del control usando WM_GETTEXTLENGTH
        int length = SendMessage(hWnd, WM_GETTEXTLENGTH, IntPtr.Zero, null);

        if (length > 0)
        {
            // One extra slot holds the terminating null, and the capacity is passed as
            // WM_GETTEXT's buffer size.
            StringBuilder sb = new StringBuilder(length + 1);
            SendMessage(hWnd, WM_GETTEXT, (IntPtr)sb.Capacity, sb);
            return sb.ToString();
        }

        return "";
    }

    public static string GetControlClassName(IntPtr hWnd)
    {
        StringBuilder className = new StringBuilder(256);
        GetClassName(hWnd, className, className.Capacity);
        return className.ToString();
    }

    public static string GetControlMainModuleFile(IntPtr hWnd)
    {
        // GetWindowModuleFileName only reads windows of this process, so the file is the main
        // module of the window's process.
        return Process.GetProcessById((int)GetProcessId(hWnd)).MainModule.FileName;
    }

    public static IntPtr GetWindowHandleByTitle(string windowTitle)
    {
        // A null class name matches a window of any class whose title is exactly windowTitle; no
        // match gives IntPtr.Zero.
        return FindWindow(null!, windowTitle);
    }

    public static void SetWindowFocusByTitle(string windowTitle)
    {
        try
        {
            IntPtr hWnd = GetWindowHandleByTitle(windowTitle);
            // A missing window is only traced, not thrown, so callers cannot tell it apart from
            // success.
            if (hWnd != IntPtr.Zero)
            {
                SetForegroundWindow(hWnd);
                SetFocus(hWnd);
                _logger.Trace($"({hWnd}){windowTitle} foreground");
            }
            else
            {
                _logger.Trace($"No se encontró la ventana con el título especificado.");
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error al establecer el foco en la ventana con título '" + windowTitle + "': " + ex.Message);
            // Exceptions are logged and then rethrown with their stack intact.
            throw;
        }
    }
}
