using System.Text.RegularExpressions;
using NLog;
using Zalnomex.VentaSmart.Apps.Common;
using Zalnomex.VentaSmart.Services;
using Zalnomex.VentaSmart.Services.Zalnomex;
using static Zalnomex.VentaSmart.Helpers.Win32;

namespace Zalnomex.VentaSmart.Helpers;

/// <summary>
/// Sigue el foco en la grilla de venta de Farmatic: cada producto nuevo de la venta se consulta en
/// la API y abre el popup de recomendaciones o el de promoción, y cada evento del popup queda en el
/// registro de la venta (VentaLog).
/// </summary>
internal static class FarmaticControlFocusEventHelper
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly Regex CodigoNacionalPattern = new(@"^\d{6,7}$");
    private const int EsperaFocoGrillaMs = 5000;

    private static WinEventDelegate? _procDelegate; // NOTE: referencia guardada para evitar su recolección por el GC
    private static IntPtr _hhook;
    private static IntPtr _hwndMain;
    private static IPopupService? _popupService;
    private static IZalnomexService? _zalnomexService;

    // Productos ya vistos en la venta en curso y el de la línea con el foco.
    private static readonly HashSet<string> _codigosVenta = new();
    private static string? _codigoLineaActual;

    // Último popup lanzado y la recomendación que queda por ofrecer una vez más.
    private static Guid _traceId;
    private static string? _codigoNacional;
    private static PopupRecomendacionSetup? _setup;
    private static bool _relanzarSustitutiva;
    private static bool _relanzarCruzada;
    private static bool _relanzado;
    private static bool _fromRelaunchedPopup;

    public static void SetHook(IntPtr hwndMain, IPopupService popupService, IZalnomexService zalnomexService)
    {
        _hwndMain = hwndMain;
        _popupService = popupService;
        _zalnomexService = zalnomexService;
        PopupCoordinator.SetHWindowMain(hwndMain);

        GetWindowThreadProcessId(hwndMain, out uint pid);
        _procDelegate = WinEventProc;
        _hhook = SetWinEventHook(EVENT_OBJECT_FOCUS, EVENT_OBJECT_FOCUS, IntPtr.Zero, _procDelegate, pid, 0, WINEVENT_OUTOFCONTEXT);
        if (_hhook == IntPtr.Zero)
        {
            _logger.Error($"No se pudo registrar el hook de foco de controles de la ventana principal [{hwndMain}] proceso={pid}");
        }
        else
        {
            _logger.Info($"Hook de foco de controles registrado. hook={_hhook} proceso={pid}");
        }
    }

    public static void RemoveHook()
    {
        if (_hhook == IntPtr.Zero)
            return;

        if (UnhookWinEvent(_hhook))
        {
            _logger.Info("Hook de foco de controles apagado.");
        }
        else
        {
            _logger.Error("No se pudo apagar el hook de foco de controles.");
        }
        _hhook = IntPtr.Zero;
    }

    private static void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
        int idChild, uint dwEventThread, uint dwmsEventTime)
    {
        // Solo interesan las celdas de la grilla que contienen un código nacional.
        var codigo = WinUI.GetControlElemtInfo(hwnd)?.Value?.Trim();
        if (codigo != null && CodigoNacionalPattern.IsMatch(codigo))
        {
            OnFocoLineaVenta(hwnd, codigo);
        }
    }

    /// <summary>
    /// El foco llega a una línea de la venta con ese código nacional.
    /// </summary>
    internal static void OnFocoLineaVenta(IntPtr hVentaWnd, string codigoNacional)
    {
        _codigoLineaActual = codigoNacional;

        if (FarmaticWindowService.IsCodigoNacionalWrote())
        {
            // El código lo escribió el popup: no es un producto nuevo.
            FarmaticWindowService.SetCodigoNacionalWrote(false);
            FarmaticWindowService.IsWroteByPopup = false;
            _codigosVenta.Add(codigoNacional);
            RelanzarOtraRecomendacion();
            return;
        }

        if (!_codigosVenta.Add(codigoNacional))
            return;

        DetectarVentaCancelada();
        ProcesarProductoNuevo(hVentaWnd, codigoNacional);
    }

    private static void ProcesarProductoNuevo(IntPtr hVentaWnd, string codigoNacional)
    {
        _logger.Info($"producto nuevo en venta: {codigoNacional}");
        var check = _zalnomexService!.CheckRecomendacionByCodigoNacioanal(codigoNacional);
        if (check != null && (check.sustitutiva || check.ventaCruzada))
        {
            var setup = new PopupRecomendacionSetup
            {
                AppMainHandlerWnd = _hwndMain,
                VentaHandlerWnd = hVentaWnd,
                SustitutivaDisabled = !check.sustitutiva,
                CruzadaDisabled = !check.ventaCruzada,
                IsVentaRapidaScanner = Farmatic.IsVentaRapidaScanner()
            };
            PopupCoordinator.SetHWindowMain(_hwndMain);
            var traceId = PopupFlowManager.ProcesarPopupParaCN(codigoNacional, setup, _zalnomexService);

            (_traceId, _codigoNacional, _setup) = (traceId, codigoNacional, setup);
            _relanzarSustitutiva = _relanzarCruzada = _relanzado = _fromRelaunchedPopup = false;

            VentaLog.Escribir(traceId, "cfg", codigoNacional, ("cfg_vs", check.sustitutiva), ("cfg_vc", check.ventaCruzada));
            VentaLog.Escribir(traceId, "p1", codigoNacional);
        }
        // El popup de promoción usa el mismo formulario, así que solo se muestra sin recomendaciones.
        else if (Farmatic.IsPromocionEnabled() && _zalnomexService.CheckPromocionByCodigoNacioanal(codigoNacional) != null)
        {
            _popupService!.ShowPopupForUrl($"{Farmatic.GetPromocionUrl()}?product={codigoNacional}", codigoNacional, _hwndMain);
        }
    }

    /// <summary>
    /// Tras elegir un tipo de recomendación y escribirse su código, el otro tipo se ofrece una vez
    /// más con el mismo traceId.
    /// </summary>
    private static void RelanzarOtraRecomendacion()
    {
        if (!(_relanzarSustitutiva || _relanzarCruzada) || _setup == null || _codigoNacional == null)
            return;

        var setup = new PopupRecomendacionSetup
        {
            AppMainHandlerWnd = _setup.AppMainHandlerWnd,
            VentaHandlerWnd = _setup.VentaHandlerWnd,
            SustitutivaDisabled = !_relanzarSustitutiva,
            CruzadaDisabled = !_relanzarCruzada,
            IsVentaRapidaScanner = _setup.IsVentaRapidaScanner
        };
        _relanzarSustitutiva = _relanzarCruzada = false;
        _relanzado = true;
        _fromRelaunchedPopup = true;

        VentaLog.Escribir(_traceId, "p2", _codigoNacional);
        PopupFlowManager.Relaunch(_traceId, _codigoNacional, setup);
    }

    public static void SetCurrentRecomendacionHasSustitutiva(bool value) => _relanzarSustitutiva = value && !_relanzado;

    public static void SetCurrentRecomendacionHasCruzada(bool value) => _relanzarCruzada = value && !_relanzado;

    public static bool IsFromRelaunchedPopup() => _fromRelaunchedPopup;

    public static void ClearFromRelaunchedPopup() => _fromRelaunchedPopup = false;

    public static void WriteRecomendacionSeleccionada(Guid traceId, UIntPtr vWnd, string op, string codigoNacional)
    {
        VentaLog.Escribir(traceId, op, codigoNacional);
    }

    public static void WriteRealItemsForOperacion(Guid traceId, UIntPtr vWnd, string op, int items)
    {
        VentaLog.Escribir(traceId, op, traceId == _traceId ? _codigoNacional ?? "" : "", ("items", items));
    }

    /// <summary>
    /// Cierre de venta confirmado: cabecera vf con el vendedor de la venta cerrada y el registro a
    /// ventas/closed/VID&lt;IdVenta&gt;.txt.
    /// </summary>
    public static void WaitUntilVentaGrillaHaveFocusForCierreDeVenta() => EsperarFocoGrilla("cierre de venta", () =>
    {
        if (!FarmaticWindowService.TryReadLastVentaFromDb(out var venta))
            return;

        VentaLog.Escribir(Guid.NewGuid(), "vf", "", ("ve", venta.NombreVendedor));
        VentaLog.CerrarVenta(venta.NumeroVenta);
        Farmatic.SetLastVentaNumber(venta.NumeroVenta);
        NuevaVenta();
    });

    /// <summary>
    /// Borrado de líneas: el producto de la línea borrada se olvida, así que volver a introducirlo
    /// cuenta como nuevo.
    /// </summary>
    public static void WaitUntilVentaGrillaHaveFocusForBorradoLineasVenta() => EsperarFocoGrilla("borrado de líneas", () =>
    {
        if (_codigoLineaActual != null && _codigosVenta.Remove(_codigoLineaActual))
        {
            _logger.Info($"producto {_codigoLineaActual} borrado de la venta");
        }
    });

    /// <summary>
    /// Tras las observaciones del artículo se vuelve a mostrar el último popup.
    /// </summary>
    public static void WaitUntilVentaGrillaHaveFocusForObservacionesDelArticulo() => EsperarFocoGrilla("observaciones del artículo", () =>
    {
        if (_setup == null || _codigoNacional == null)
            return;

        _fromRelaunchedPopup = true;
        PopupFlowManager.Relaunch(_traceId, _codigoNacional, _setup);
    });

    /// <summary>
    /// Una venta cancelada (fila de Temporales con IdMotivo 3 más nueva que la conocida) lleva su
    /// registro a ventas/canceled.
    /// </summary>
    private static void DetectarVentaCancelada()
    {
        try
        {
            var id = Farmatic.GetLastOperacionTemporalCanceledNumberInDb();
            if (id > Farmatic.GetLastOperacionTemporalCanceledNumber())
            {
                Farmatic.SetLastOperacionTemporalCanceledNumber(id);
                _logger.Info($"se detecta venta cancelada #{id}");
                VentaLog.CancelarVenta();
                NuevaVenta();
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"No se pudo comprobar la cancelación de la venta: {ex.Message}");
        }
    }

    private static void NuevaVenta()
    {
        _codigosVenta.Clear();
        _setup = null;
        _codigoNacional = null;
        PopupFlowManager.Reset();
    }

    /// <summary>
    /// Espera (acotada) a que la ventana principal vuelva a primer plano con la grilla de venta y
    /// luego realiza la acción, fuera del hilo del hook.
    /// </summary>
    private static void EsperarFocoGrilla(string motivo, Action accion)
    {
        Task.Run(() =>
        {
            var limite = DateTime.Now.AddMilliseconds(EsperaFocoGrillaMs);
            while (!WinUI.IsWindowInForeground(_hwndMain) && DateTime.Now < limite)
            {
                Thread.Sleep(100);
            }

            try
            {
                _logger.Debug($"grilla de venta con foco tras {motivo}");
                accion();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error tras {motivo}");
            }
        });
    }
}
