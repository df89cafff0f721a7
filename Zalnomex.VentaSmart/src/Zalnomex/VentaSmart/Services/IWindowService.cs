/*
 * Contract for subscribing to and unsubscribing from foreground-window change notifications.
 */
using Zalnomex.VentaSmart.Models;

namespace Zalnomex.VentaSmart.Services;

public interface IWindowService
{
    void RegisterForegroundWindowChangedEvent();
    void UnregisterForegroundWindowChangedEvent();
}
