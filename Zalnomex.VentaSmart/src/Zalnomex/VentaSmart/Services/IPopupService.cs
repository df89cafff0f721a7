/*
 * Contract for showing, hiding, closing and disposing a popup bound to native window handles, and
 * for pushing data in through a named script function. It also raises events when the popup
 * content reports clicks or filled item counts, each carrying a trace id and window handle.
 */
using System;

namespace Zalnomex.VentaSmart.Services;

public interface IPopupService
{
    void ShowPopup(string codigoNacional, nint hwnd, Guid traceId, nint hVentaWnd, bool sustitutivaDisabled, bool cruzadaDisabled);
    void ShowPopupForUrl(string url, string codigoNacional, nint hwnd);
    void ClosePopup();
    void HidePopup();
    void HidratarPopup(string funcionJs, object datos);
    void DisposePopup();
    event EventHandler<(string codigoNacional, Guid traceId, nuint vWnd)>? VentasCruzadasClicked;
    event EventHandler<(string codigoNacional, Guid traceId, nuint vWnd)>? SustitucionClicked;
    event EventHandler<(int count, Guid traceId, nuint vWnd)>? SustitutivasFilled;
    event EventHandler<(int count, Guid traceId, nuint vWnd)>? CruzadasFilled;
}
