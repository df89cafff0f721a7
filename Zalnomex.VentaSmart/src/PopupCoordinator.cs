/*
 * Tracks a single recommendation popup in static state: which traceId owns it, whether it is
 * shown, and whether it has been marked ready to receive data. A popup is opened with
 * MostrarSiNoExiste or MostrarSiempre, and MarcarListo records readiness. HidratarSiCorresponde
 * then pushes data only while the caller's traceId matches the active one and readiness is set.
 * CerrarPopup clears the shown and ready flags, which ends the polling loops that wait on
 * EsPopupMostrado. Inicializar has to run first, because every show and hydrate call goes straight
 * to the stored service.
 */
using System;
using System.Collections.Generic;
using NLog;
using Zalnomex.VentaSmart.Apps.Common;
using Zalnomex.VentaSmart.Services;

public static class PopupCoordinator
{
    private static Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Owner of the current popup: MarcarListo, EstaListoParaHidratar and HidratarSiCorresponde
    /// ignore any other traceId.
    /// </summary>
    private static Guid? _traceIdActivo = null;
    private static bool _popupMostrado = false;
    /// <summary>
    /// Cleared on every show, so each newly opened popup must be marked ready again before any data
    /// is pushed.
    /// </summary>
    private static bool _popupListoParaHidratar = false;
    /// <summary>
    /// Set only through SetHWindowMain and reset to zero by CerrarPopup.
    /// </summary>
    private static nint _hWindowMain = IntPtr.Zero;
    private static IPopupService _popupService;
    /// <summary>
    /// Time of the last show request; MarcarListo compares against it to log slow readiness.
    /// </summary>
    private static DateTime? _tiempoSolicitudHidratacion = null;
    private static readonly object _bloqueoMostrar = new object();

    public static void Inicializar(IPopupService popupService)
    {
        // Throws on null, so a missing service fails here rather than at the first ShowPopup call.
        _popupService = popupService ?? throw new ArgumentNullException(nameof(popupService));
    }

    /// <summary>
    /// Abre (si procede) el popup y guarda el traceId activo.
    /// </summary>
    public static void MostrarSiNoExiste(
        Guid traceId,
        string codigoNacional,
        PopupRecomendacionSetup setup)
    {
        // First caller wins: when substitutes and cross-sells both arrive, only the first opens
        // the popup, the second reuses it. The lock keeps both from passing the check at once.
        lock (_bloqueoMostrar)
        {
            if (_popupMostrado)
                return;

            _traceIdActivo = traceId;
            _popupMostrado = true;
            _popupListoParaHidratar = false;
            // The state is claimed inside the lock, but the keystroke and ShowPopup below run
            // outside it, so the losing caller returns without waiting for the window.
            _tiempoSolicitudHidratacion = DateTime.Now;
        }

        // In scanner quick-sale mode an {UP} keystroke is sent synchronously to the focused window
        // before the popup is opened.
        if (setup.IsVentaRapidaScanner)
        {
            _logger.Debug($"[CN={codigoNacional}] Se muestra popup de venta rápida scanner, se sube por {{UP}} para seguir con el popup");
            System.Windows.Forms.SendKeys.SendWait("{UP}");
        }

        _popupService.ShowPopup(
            codigoNacional,
            setup.AppMainHandlerWnd,
            traceId,
            setup.VentaHandlerWnd,
            setup.SustitutivaDisabled,
            setup.CruzadaDisabled
        );
    }

    public static void MostrarSiempre(
        Guid traceId,
        string codigoNacional,
        PopupRecomendacionSetup setup)
    {
        // Unlike MostrarSiNoExiste, this opens even when a popup is already shown. It replaces the
        // active traceId and clears readiness, so an earlier MarcarListo no longer counts.
        _traceIdActivo = traceId;
        _popupMostrado = true;
        _popupListoParaHidratar = false;
        _tiempoSolicitudHidratacion = DateTime.Now;

        _popupService.ShowPopup(
            codigoNacional,
            setup.AppMainHandlerWnd,
            traceId,
            setup.VentaHandlerWnd,
            setup.SustitutivaDisabled,
            setup.CruzadaDisabled
        );
    }

    public static void MarcarListo(Guid traceId)
    {
        // A late ready signal from a replaced popup is dropped, so it cannot enable hydration for
        // the new one.
        if (_traceIdActivo != traceId)
            return;

        _popupListoParaHidratar = true;
        if (_tiempoSolicitudHidratacion.HasValue)
        {
            var ahora = DateTime.Now;
            // Example: shown at t=0 and marked ready at t=6 s gives a 6 s delay, above the 5 s
            // limit below, so a warning is logged; readiness is set either way.
            TimeSpan? retraso = _tiempoSolicitudHidratacion is null ? null : ahora - _tiempoSolicitudHidratacion.Value;
            var maximoPermitido = TimeSpan.FromSeconds(5);
            if (retraso > maximoPermitido)
            {
                _logger.Warn($"[trace={traceId}] Hidratación se demoró más de 5 segundos desde que se solicitó.");
            }
        }
    }

    public static bool EstaListoParaHidratar(Guid traceId)
    {
        if (_traceIdActivo != traceId)
            return false;

        // Si ya está listo, salimos
        if (_popupListoParaHidratar)
            return true;

        // Logged on every not-ready check, which the flow manager's pollers make every 150 ms.
        _logger.Debug($"[trace={traceId}] Popup no está listo para hidratar.");
        return false;
    }

    public static void HidratarSiCorresponde(Guid traceId, string funcionJs,
        List<object> datos)
    {
        // Data for another traceId, or sent before MarcarListo, is dropped and not queued.
        if (_traceIdActivo != traceId
            || !_popupListoParaHidratar)
        {
            _logger.Debug($"[trace={traceId}] Hidratación ignorada.");
            return;
        }

        // Lanza la operación real de hidratación
        _popupService.HidratarPopup(funcionJs, datos);
    }

    /// <summary>
    /// Llamarlo cuando el host oculta/cierra el popup (botón cerrar, timeout, etc.)
    /// </summary>
    public static void CerrarPopup()
    {
        // The traceId and request time are kept; only the flags and handle are cleared.
        _popupMostrado = false;
        _popupListoParaHidratar = false;
        _hWindowMain = IntPtr.Zero;
    }

    public static bool EsPopupMostrado()
    {
        return _popupMostrado;
    }

    public static void SetHWindowMain(nint hwnd)
    {
        _hWindowMain = hwnd;
    }

    public static nint GetHWindowMain()
    {
        return _hWindowMain;
    }

}
