/*
 * Starts and stops foreground-window change monitoring by forwarding to the injected window
 * service, registering on start and unregistering on stop.
 */
using NLog;
using Zalnomex.VentaSmart.Models;
using Zalnomex.VentaSmart.Services;

namespace Zalnomex.VentaSmart.Application;

internal class WindowManager
{
    private readonly IWindowService _windowService;
    public WindowManager(IWindowService windowService)
    {
        this._windowService = windowService;
    }

    public void StartMonitoring()
    {
        _windowService.RegisterForegroundWindowChangedEvent();
    }

    public void StopMonitoring()
    {
        _windowService.UnregisterForegroundWindowChangedEvent();
    }
}
