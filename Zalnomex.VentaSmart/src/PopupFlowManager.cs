/*
 * Runs the substitute and cross-sell lookups for one national code in parallel and feeds their
 * results into the popup through PopupCoordinator. ProcesarPopupParaCN starts both queries and
 * then one background task per result. A non-empty list opens the popup if needed, polls every 150
 * ms until it is ready for this traceId, and hydrates it; an empty list only records a false flag.
 * The nullable flags (null pending, true, false) let the task that hydrates after the other has
 * come back empty also send that empty list. Relaunch re-shows the popup with the stored lists
 * without querying again.
 */
using System;
using NLog;
using Zalnomex.VentaSmart.Apps.Common;
using Zalnomex.VentaSmart.Services.Zalnomex;

/// <summary>
/// Gestiona el flujo del popup de recomendación:
/// 1) Consulta si hay sustitutivas y envía a hidratar.
/// 2) Consulta si hay cruzadas y envía a hidratar.
/// </summary>
public static class PopupFlowManager
{
    /// <summary>
    /// A null flag (query still pending) counts as false, so these are true only after a non-empty
    /// result has arrived.
    /// </summary>
    public static bool TieneSustitutivas => _tieneSustitutivas == true;
    public static bool TieneCruzadas => _tieneCruzadas == true;
    public static bool TieneSustitutivasOrCruzadas => _tieneSustitutivas == true || _tieneCruzadas == true;
    /// <summary>
    /// Requires both answers back and both empty; with one query still pending it is false.
    /// </summary>
    public static bool NoTieneSustitutivasNiCruzadas => _tieneSustitutivas == false && _tieneCruzadas == false;
    /// <summary>
    /// Last accepted lists, used by Relaunch and by the cross-hydration of an empty list; replaced
    /// only when a result for the current traceId arrives.
    /// </summary>
    public static List<object> _sustitutivas = null;
    public static List<object> _cruzadas = null;
    

    private static Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// null means no answer yet for the current traceId, true a non-empty list, false an empty one.
    /// </summary>
    private static bool? _tieneSustitutivas = null;
    private static bool? _tieneCruzadas = null;
    // The traceId of the last ProcesarPopupParaCN: late answers for an earlier product are dropped.
    private static Guid _traceIdActual;

    /// <summary>
    /// Clears flags and lists but not _traceIdActual, so results still pending for the current
    /// trace will set them again.
    /// </summary>
    public static void Reset()
    {
        _tieneSustitutivas = null;
        _tieneCruzadas = null;
        _sustitutivas = null;
        _cruzadas = null;
    }

    public static Guid ProcesarPopupParaCN(
        string codigoNacional,
        PopupRecomendacionSetup setup,
        IZalnomexService zalnomexService)
    {
        // Only the flags are cleared; the lists keep the previous product's data until the new
        // results replace them.
        _tieneSustitutivas = null;
        _tieneCruzadas = null;

        _logger.Debug($"Procesando popup para CN: {codigoNacional} {nameof(_tieneSustitutivas)}='{_tieneSustitutivas}' && {nameof(_tieneCruzadas)}='{_tieneCruzadas}'");

        // Returned at once, before any result arrives, so the caller can reuse it with Relaunch.
        var traceId = Guid.NewGuid();
        _traceIdActual = traceId;

        // 1) Sustitutivas
        var taskSustitutivas = Task.Run(() => zalnomexService.GetSustitutivasAsync(codigoNacional));

        // 2) Cruzadas
        var taskCruzadas = Task.Run(() => zalnomexService.GetVentasCruzadasAsync(codigoNacional));


        
        Task.Run(async () =>
        {
            try
            {
                // taskSustitutivas wraps an async service call, and Task.Run unwraps it to the
                // list itself; a service exception is rethrown here and lands in the catch below.
                var sustitutivasData = await taskSustitutivas;
                // Checked after the await, because ProcesarPopupParaCN may have been called again
                // meanwhile; an older product's result is discarded before touching shared state.
                if (traceId != _traceIdActual) return;
                _sustitutivas = sustitutivasData;

                // An empty list never opens the popup; it only records false, so the cross-sell
                // task can send it once the popup is ready.
                if (sustitutivasData.Count == 0)
                {
                    _tieneSustitutivas = false;
                    _logger.Debug($"Procesando popup para CN sustitutivas recibidas: {codigoNacional} {nameof(_tieneSustitutivas)}='{_tieneSustitutivas}'");
                    // Cross-sells may have hydrated already while this list was pending.
                    if (_tieneCruzadas == true) PopupCoordinator.HidratarSiCorresponde(traceId, "recibirSustitutivas", sustitutivasData);
                    return;
                }

                // Mostrar popup con TraceId
                _tieneSustitutivas = true;
                _logger.Debug($"Procesando popup para CN sustitutivas recibidas: {codigoNacional} {nameof(_tieneSustitutivas)}='{_tieneSustitutivas}'");
                // Both result tasks carry the same traceId, so the task arriving second reuses the
                // open popup and sees the same readiness.
                PopupCoordinator.MostrarSiNoExiste(traceId, codigoNacional, setup);

                // Ends when the popup is closed or after one hydration; while a popup owned by
                // another traceId stays open, EstaListoParaHidratar keeps returning false and this
                // keeps polling.
                while (PopupCoordinator.EsPopupMostrado())
                {
                    if (PopupCoordinator.EstaListoParaHidratar(traceId))
                    {
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirSustitutivas",
                            sustitutivasData);

                        // Example: cross-sells came back empty first, so _tieneCruzadas is false
                        // and their own hydration was skipped or dropped as not ready; this task
                        // sends that empty list too. With null or true, the cross-sell task sends
                        // its own.
                        if (_tieneCruzadas != false) break;

                        // Escenario: llegó cruzadas antes que sustitutivas
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirCruzadas",
                            _cruzadas);

                        break;
                    }
                    _logger.Trace($"[trace={traceId}] Esperando a que el popup esté listo para hidratar sustitutivas");
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                // Errors end only this task; the cross-sell task runs on its own.
                _logger.Warn(ex, $"[trace={traceId}] Error en sustitutivas");
            }
        });

        Task.Run(async () =>
        {
            try
            {
                var cruzadasData = await taskCruzadas;
                // Same stale-result guard as for substitutes.
                if (traceId != _traceIdActual) return;
                _cruzadas = cruzadasData;

                if (cruzadasData.Count == 0)
                {
                    _tieneCruzadas = false;
                    _logger.Debug($"Procesando popup para CN cruzadas recibidas: {codigoNacional} {nameof(_tieneCruzadas)}='{_tieneCruzadas}'");
                    // Substitutes may have hydrated already while this list was pending.
                    if (_tieneSustitutivas == true) PopupCoordinator.HidratarSiCorresponde(traceId, "recibirCruzadas", cruzadasData);
                    return;
                }

                _tieneCruzadas = true;
                _logger.Debug($"Procesando popup para CN cruzadas recibidas: {codigoNacional} {nameof(_tieneCruzadas)}='{_tieneCruzadas}'");

                // Opens the popup only if the substitute task has not already done so.
                PopupCoordinator.MostrarSiNoExiste(traceId, codigoNacional, setup);

                while (PopupCoordinator.EsPopupMostrado())
                {
                    if (PopupCoordinator.EstaListoParaHidratar(traceId))
                    {
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirCruzadas",
                            cruzadasData);

                        // Mirror of the substitute case: if substitutes came back empty earlier,
                        // this task also sends their list so the popup receives both.
                        if (_tieneSustitutivas != false) break;

                        // Escenario: llegó sustitutivas antes que cruzadas
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirSustitutivas",
                            _sustitutivas);

                        break;
                    }
                    _logger.Trace($"[trace={traceId}] Esperando a que el popup esté listo para hidratar cruzadas");
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"[trace={traceId}] Error en cruzadas");
            }
        });

        return traceId;
    }

    /// <summary>
    /// Reopens the popup for an existing traceId and hydrates it from _sustitutivas and _cruzadas
    /// as they stand, without calling the service.
    /// </summary>
    public static void Relaunch(Guid traceId, string codigoNacional, PopupRecomendacionSetup setup)
    {
        // MostrarSiempre clears readiness, so both pollers below wait for a new MarcarListo for
        // this traceId.
        PopupCoordinator.MostrarSiempre(traceId, codigoNacional, setup);


        // 1) Sustitutivas
        Task.Run(async () =>
        {
            try
            {
                // Unlike the first pass, each stored list is sent whether empty or not, once, as
                // soon as the popup is ready.
                while (PopupCoordinator.EsPopupMostrado())
                {
                    if (PopupCoordinator.EstaListoParaHidratar(traceId))
                    {
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirSustitutivas",
                            _sustitutivas);
                        break;
                    }
                    _logger.Trace($"[trace={traceId}] Esperando a que el popup esté listo para hidratar sustitutivas");
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"[trace={traceId}] Error en sustitutivas relaunch");
            }
        });

        // 2) Cruzadas
        Task.Run(async () =>
        {
            try
            {
                while (PopupCoordinator.EsPopupMostrado())
                {
                    if (PopupCoordinator.EstaListoParaHidratar(traceId))
                    {
                        PopupCoordinator.HidratarSiCorresponde(
                            traceId,
                            "recibirCruzadas",
                            _cruzadas);
                        break;
                    }
                    _logger.Trace($"[trace={traceId}] Esperando a que el popup esté listo para hidratar cruzadas");
                    await Task.Delay(150);
                }
            }
            catch (Exception ex)
            {
                _logger.Warn(ex, $"[trace={traceId}] Error en cruzadas relaunch");
            }
        });
    }
}
