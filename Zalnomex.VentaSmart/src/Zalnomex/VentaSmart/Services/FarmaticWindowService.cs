using NLog;
using Zalnomex.VentaSmart.Components;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Helpers;
using Zalnomex.VentaSmart.Models;
using Zalnomex.VentaSmart.Services.Zalnomex;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using static Zalnomex.VentaSmart.Helpers.Win32;
using Microsoft.Data.SqlClient;

namespace Zalnomex.VentaSmart.Services
{
    /// <summary>
    /// Admite el registro de ventana Farmatic a eventos relevantes.
    /// </summary>
    internal class FarmaticWindowService : IWindowService
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The hook only holds a native pointer to this delegate, so it must stay referenced by a
        /// field for the hook's lifetime; a local or a method group passed inline could be
        /// collected and the callback would crash.
        /// </summary>
        private WinEventDelegate _procDelegate; // NOTE: definido como propiedad del objeto para evitar su recolección por el GC del runtime .NET!

        private IntPtr _hhook; // NOTE: guarda la referencia del hook de winevent para poder apagarlo
        internal static IntPtr _hwndMainApplication; // NOTE: guarda la referencia de la ventana principal de Farmatic Farmacias (WindowMain)
        private IntPtr _hproc; // NOTE: guarda el id de proceso Farmatic (valor de ref. para cierre de feria)

        public static bool IsWroteByPopup = false;

        private readonly string _windowMain;
        private readonly string _windowMainPattern;
        private readonly string _windowSearch;
        private readonly int _popupAfterClickedWaitMs;
        private readonly IPopupService _popupService;
        private readonly IZalnomexService _zalnomexService;
        private Stack<WindowType> _windowStack = new Stack<WindowType>();

        private bool _isControlFocusHooked = false;
        private bool _cierreDeVentaSolicitado = false;
        private bool _posibleAtencionBorradoLineasVenta = false;
        private bool _observacionesDelArticuloOnScreen = false;
        private static bool _codigoNacionalWrote = false;
        private static bool _sustitucionClicked = false;
        private static bool _cruzadaClicked = false;

        /// <summary>
        /// Inicia un nuevo servicio de administración de venta en Farmatic.
        /// </summary>
        /// <param name="options">Opciones de configuración para el servicio relacionadas a la ventana principal.</param>
        public FarmaticWindowService(WindowOptions options,
            IPopupService popupService, IZalnomexService zalnomexService)
        {
            _procDelegate = WinEventProc;
            _windowMain = options.WindowMain;
            _windowMainPattern = options.WindowMainPattern;

            _windowSearch = "Selección de Artículo en Ventas Mostrador";

            _popupService = popupService;
            _popupAfterClickedWaitMs = int.TryParse(ConfigurationManager.GetValue("Application:PopupAfterClickedWaitMs"), out var wait) ?
                wait : 250;


            _zalnomexService = zalnomexService;

            _popupService.VentasCruzadasClicked += OnVentasCruzadasClicked;
            _popupService.SustitucionClicked += OnSustitucionClicked;
            _popupService.SustitutivasFilled += OnSustitutivasFilled;
            _popupService.CruzadasFilled += OnCruzadasFilled;
        }

        /// <summary>
        /// Registra un handler de evento (winevent) para monitorear el cambio de ventana en primer plano (foreground window).
        /// <para>Al recibir el evento, se invoca el manejador para tratar las acciones pertinentes.</para>
        /// </summary>
        public void RegisterForegroundWindowChangedEvent()
        {
            // Out-of-context hook with process and thread 0 receives foreground changes from every
            // process; the callback runs on this thread's message loop, so the thread needs to
            // pump messages.
            _hhook = SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND, IntPtr.Zero,
                _procDelegate, 0, 0, WINEVENT_OUTOFCONTEXT);

            // A zero handle means no foreground events will ever arrive; the service only logs it
            // and carries on, so the stack then only reflects the start-up window.
            if (_hhook == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                _logger.Error($"No se pudo registrar el hook de evento de cambio de ventana en primer plano. Código de error: {err}");
            }
            else
            {
                _logger.Info($"Evento de cambio de ventana en primer plano registrado. hook={_hhook}");
            }

            // Detecta si Farmatic comienza con la ventana principal en primer plano
            IntPtr hwnd = GetForegroundWindow();
            string title = WinUI.GetWindowTitle(hwnd);

            _logger.Info($"Ventana actualmente en primer plano: '{title}'[{hwnd}]");

            if (FarmaticWindowFarmaciaHelper.IsTitleMainWindow(title, _windowMainPattern))
            {
                _windowStack.Push(WindowType.Main);
                _hwndMainApplication = hwnd;
                _logger.Debug($"inicia VentaSamrt con ventana principal en primer plano: '{title}'");

                // NOTE: al inicio también hookeamos y habilitamos el manejo de dropdowns vw/vc
                if (!_isControlFocusHooked)
                {
                    FarmaticControlFocusEventHelper.SetHook(_hwndMainApplication, _popupService, _zalnomexService);
                    _isControlFocusHooked = true;
                }
            }
            else if (title.Equals(_windowSearch))
            {
                _windowStack.Push(WindowType.Search);
                _hproc = WinUI.GetProcessId(hwnd);
                _logger.Debug($"inicia VentaSamrt con ventana de búsqueda en primer plano: '{title}'");
            }
            else if (title.Equals(BrowserForm.Title))
            {
                _windowStack.Push(WindowType.Popup);
                _logger.Debug($"inicia VentaSamrt con ventana de popup en primer plano: '{title}'");
            }
        }

        /// <summary>
        /// Elimina el handler de eventos (winevent)
        /// </summary>
        public void UnregisterForegroundWindowChangedEvent()
        {
            // Also called when registration failed; unhooking a zero handle fails and is only
            // logged, and the control focus hook is still removed.
            if (UnhookWinEvent(_hhook))
            {
                _logger.Info("Evento de cambio de ventana en primer plano apagado.");
            }
            else
            {
                int err = Marshal.GetLastWin32Error();
                _logger.Error($"No se pudo apagar el hook de evento de cambio de ventana en primer plano. Código de error: {err}");
            }

            // NOTE: también eliminamos el hook de focus de control
            FarmaticControlFocusEventHelper.RemoveHook();
        }

        /// <summary>
        /// Función de devolución de llamada (callback) para el evento winevent de cambio de ventana en primer plano.
        /// <para>Por ejemplo, se registra el cambio de ventana principal de Farmatic por la de Recomendaciones en la pila,
        /// y así se sabe si Farmatic Farmacias contiene un popup en primer plano.</para>
        /// </summary>
        private void WinEventProc(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject,
            int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            OnChangeWindowFocus(hwnd);
        }

        /// <summary>
        /// Handler para el evento de cambio de ventana (winevent).
        /// </summary>
        private void OnChangeWindowFocus(IntPtr hwnd)
        {
            string title = WinUI.GetWindowTitle(hwnd);
            IntPtr hproc = WinUI.GetProcessId(hwnd);
            string eventName = "EventChangeWindowFocus";

            _logger.Debug($"{eventName}:: ventana '{title}' en primer plano [procId:{hproc},hwnd:{hwnd}]");
            // Case order matters: the main window pattern is tried before the literal titles, so a
            // title matching both is treated as the main window.
            switch (title)
            {
                case string w when FarmaticWindowFarmaciaHelper.IsTitleMainWindow(w, _windowMainPattern):
                    if (!_isControlFocusHooked)
                    {
                        FarmaticControlFocusEventHelper.SetHook(hwnd, _popupService, _zalnomexService);
                        _isControlFocusHooked = true;
                    }

                    OnWindowMainForeground(hwnd, title, hproc);

                    // NOTE: esperar a que yo termine de salvar los datos del cierre de venta/caja para lanzar popups.
                    // En caso de error devuelve false, así que se continúa de la misma forma y espero
                    // el menor daño posible.
                    if (_cierreDeVentaSolicitado)
                    {
                        // Each flag is cleared before checking, so one return to the main window
                        // handles each dialog once, even when the check fails.
                        _cierreDeVentaSolicitado = false;
                        if (DetectIfCierreVentaWasSuccess())
                        {
                            FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForCierreDeVenta();
                        }
                    }

                    if (_posibleAtencionBorradoLineasVenta)
                    {
                        _posibleAtencionBorradoLineasVenta = false;
                        if (DetectIfBorradoLineasVentaWasDone())
                        {
                            FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForBorradoLineasVenta();
                        }
                    }

                    if (_observacionesDelArticuloOnScreen)
                    {
                        _observacionesDelArticuloOnScreen = false;
                        FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForObservacionesDelArticulo();
                    }
                    break;

                // Same handling as the pattern case, for a main window whose title is exactly
                // "Farmatic v16".
                case "Farmatic v16":
                    if (!_isControlFocusHooked)
                    {
                        FarmaticControlFocusEventHelper.SetHook(hwnd, _popupService, _zalnomexService);
                        _isControlFocusHooked = true;
                    }

                    OnWindowMainForeground(hwnd, title, hproc);

                    // NOTE: esperar a que yo termine de salvar los datos del cierre de venta/caja para lanzar popups.
                    // En caso de error devuelve false, así que se continúa de la misma forma y espero
                    // el menor daño posible.
                    if (_cierreDeVentaSolicitado)
                    {
                        _cierreDeVentaSolicitado = false;
                        if (DetectIfCierreVentaWasSuccess())
                        {
                            FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForCierreDeVenta();
                        }
                    }

                    if (_posibleAtencionBorradoLineasVenta)
                    {
                        _posibleAtencionBorradoLineasVenta = false;
                        if (DetectIfBorradoLineasVentaWasDone())
                        {
                            FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForBorradoLineasVenta();
                        }
                    }

                    if (_observacionesDelArticuloOnScreen)
                    {
                        _observacionesDelArticuloOnScreen = false;
                        FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForObservacionesDelArticulo();
                    }
                    break;
                case string w when w.Equals(_windowSearch):
                    OnWindowSearchForeground(hwnd, hproc);
                    break;
                case string w when w.Equals(BrowserForm.Title):
                    OnWindowPopupForeground(hwnd);
                    break;
                // Dialog titles are trimmed and compared ignoring case, unlike the search and
                // popup titles, which must match exactly.
                case string w when w.Trim().Equals("Cierre de Venta", StringComparison.OrdinalIgnoreCase):
                    _cierreDeVentaSolicitado = true;
                    _logger.Info($"{eventName}:: se detecta que se solicita cierre de venta");
                    break;
                case string w when w.Trim().Equals("Atención", StringComparison.OrdinalIgnoreCase):
                    _posibleAtencionBorradoLineasVenta = true;
                    _logger.Debug($"{eventName}:: se detecta que se muestra la venta de Atención");
                    break;
                case string w when w.Trim().Equals("Observaciones del artículo", StringComparison.OrdinalIgnoreCase):
                    _observacionesDelArticuloOnScreen = true;
                    // Only the log call runs off the callback thread; the flag is set
                    // synchronously so the next main-window event sees it.
                    Task.Run(() => {
                        _logger.Debug($"{eventName}:: se detecta que se muestra la venta de Observaciones del arículo");
                    });
                    break;
                default:
                    _logger.Debug($"{eventName}:: ventana '{title}' no tiene handler");
                    break;
            }
        }

        /// <summary>
        /// Acceso a db (infra)
        /// </summary>
        private bool TryReadLastCierreDeVentaFromDb(out int lastCierreVentaNumber)
        {
            // Stays 0 when the query returns no row; the method still returns true, so a station
            // with no records reads as id 0.
            lastCierreVentaNumber = 0;

            try
            {
                using (var sqlConnection = new SqlConnection(Farmatic.GetConnectionStringDatabase()))
                {
                    sqlConnection.Open();
                    // Reads with NOLOCK so the newest row, possibly uncommitted, is seen without
                    // waiting on the point-of-sale's own transaction.
                    using var sqlCommand = new SqlCommand(@"
                        SELECT TOP(1) Id FROM Accesos WITH (NOLOCK)
                        WHERE IdMaquina = @puesto AND IdItem = @operacion
                        ORDER BY Id DESC", sqlConnection);
                    sqlCommand.Parameters.AddWithValue("@puesto", Farmatic.GetPuestoName());
                    sqlCommand.Parameters.AddWithValue("@operacion", "Cierre Operación Ventas");

                    using (var sqlReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            var id = Convert.ToInt32(sqlReader["Id"].ToString());
                            _logger.Trace($"read cierre venta from DB: #{id}");
                            lastCierreVentaNumber = id;
                        }
                    }
                }

                // True means the query ran, not that a row was found; false only on a connection
                // or query exception.
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"error db: {ex.Message}");
                return false;
            }
        }

        private bool DetectIfCierreVentaWasSuccess()
        {
            // Nota: comprueba el ultimo cierre de venta en account y contra los antiguos
            if (TryReadLastCierreDeVentaFromDb(out var lastAccountId))
            {
                // Strictly greater: an id already recorded is not a new closing. Example: stored
                // 120, read 121 gives true and stores 121; read 120 gives false.
                var succeedCierre = lastAccountId > Farmatic.GetLastCierreDeVentaNumber();
                if (succeedCierre)
                {
                    Farmatic.SetLastCierreDeVentaNumber(lastAccountId);
                    _logger.Info($"se detecta nuevo cierre de ventas #{lastAccountId}");
                }
                return succeedCierre;
            }

            // A database error counts as no closing, so no popup flow is started.
            return false;
        }

        private bool TryReadLastBorradoLineasVentaFromDb(out int lastBorradoLineasVentaNumber)
        {
            lastBorradoLineasVentaNumber = 0;

            try
            {
                using (var sqlConnection = new SqlConnection(Farmatic.GetConnectionStringDatabase()))
                {
                    sqlConnection.Open();
                    using var sqlCommand = new SqlCommand(@"
                        SELECT TOP(1) Id FROM Accesos WITH (NOLOCK)
                        WHERE IdMaquina = @puesto AND IdItem = @operacion
                        ORDER BY Id DESC", sqlConnection);
                    sqlCommand.Parameters.AddWithValue("@puesto", Farmatic.GetPuestoName());
                    sqlCommand.Parameters.AddWithValue("@operacion", "Borrado de líneas en ventas");

                    using (var sqlReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            var id = Convert.ToInt32(sqlReader["Id"].ToString());
                            _logger.Trace($"read borrado lineas venta from DB: #{id}");
                            lastBorradoLineasVentaNumber = id;
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"error db: {ex.Message}");
                return false;
            }
        }

        private bool DetectIfBorradoLineasVentaWasDone()
        {
            _logger.Trace("detectando si se ha borrado líneas en venta...");
            // Nota: comprueba el ultimo borrado de lineas en venta y contra los antiguos
            if (TryReadLastBorradoLineasVentaFromDb(out var id))
            {
                // Strictly greater, as the closing check: an id already recorded is not a new
                // deletion. Example: stored 45, read 46 gives true and stores 46; read 45 gives false.
                var succeedAtencion = id > Farmatic.GetLastBorradoLineasVentaNumber();
                
                if (succeedAtencion)
                {
                    Farmatic.SetLastBorradoLineasVentaNumber(id);
                    _logger.Info($"se detecta nuevo borrado de líneas en venta #{id}");
                }

                return succeedAtencion;
            }

            return false;
        }

        internal static bool TryReadLastVentaFromDb(out (int NumeroVenta, int CodigoVendedor, string NombreVendedor) lastVenta)
        {
            // Default when no sale exists for this station or the query fails; both return paths
            // leave this tuple unless a row was read.
            lastVenta = (0, 0, string.Empty);

            try
            {
                using (var sqlConnection = new SqlConnection(Farmatic.GetConnectionStringDatabase()))
                {
                    sqlConnection.Open();
                    using var sqlCommand = new SqlCommand(@"
                        SELECT TOP(1) vt.IdVenta, vt.XVend_IdVendedor, vd.NOMBRE
                        FROM Venta AS vt WITH (NOLOCK)
                        JOIN Vendedor AS vd WITH (NOLOCK) ON vt.XVend_IdVendedor = vd.IDVENDEDOR
                        WHERE vt.Maquina = @puesto
                        ORDER BY vt.IdContador DESC, vt.IdVenta DESC", sqlConnection);
                    sqlCommand.Parameters.AddWithValue("@puesto", Farmatic.GetPuestoName());

                    using (var sqlReader = sqlCommand.ExecuteReader())
                    {
                        if (sqlReader.Read())
                        {
                            var IdVenta = Convert.ToInt32(sqlReader["IdVenta"].ToString());
                            var XVend_IdVendedor = Convert.ToInt32(sqlReader["XVend_IdVendedor"].ToString());
                            var NOMBRE = sqlReader["NOMBRE"].ToString();
                            lastVenta = (IdVenta, XVend_IdVendedor, NOMBRE);
                            _logger.Trace($"read ultima venta from DB: #{lastVenta}");
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error($"error db: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Handler para cuando la ventada de Popyp se establece en primer plano.
        /// </summary>
        private void OnWindowPopupForeground(IntPtr hwnd)
        {
            string eventName = "EventWindowPopupForeground";

            _logger.Debug($"{eventName}:: se detecta que ventana 'Zalnomex::VentaSmart::Recomendaciones' está en primer plano");
            
            // Only pushes when the top is not already Popup, so repeated focus events on the popup
            // do not stack entries.
            if (_windowStack.Count == 0 || _windowStack.Peek() != WindowType.Popup)
            {
                _windowStack.Push(WindowType.Popup);
            }
        }

        /// <summary>
        /// Handler para cuando la ventada de Bùsqueda se establece en primer plano.
        /// </summary>
        private void OnWindowSearchForeground(IntPtr hwnd, IntPtr hproc)
        {
            string eventName = "EventWindowSearchForeground";

            _logger.Debug($"{eventName}:: se detecta que ventana '{_windowSearch}' está en primer plano");
            
            if (_windowStack.Count == 0 || _windowStack.Peek() != WindowType.Search)
            {
                // The process id is only captured on the first entry into the search window, not
                // on repeated focus events.
                _hproc = hproc;
                _windowStack.Push(WindowType.Search);
            }
        }

        /// <summary>
        /// Handler para cuando la ventada de Farmatic se establece en primer plano.
        /// </summary>
        private void OnWindowMainForeground(IntPtr hwnd, string title, IntPtr hproc)
        {
            string eventName = "EventWindowMainForeground";

            _logger.Debug($"{eventName}:: se detecta que ventana '{title}' está en primer plano");

            // NOTE: en el evento WindowMain se actualiza la referencia obtenida en el StartMonitoringFarmatic
            _hwndMainApplication = hwnd;
            _hproc = hproc;
            _logger.Trace($"{eventName}:: referencia de {_hwndMainApplication} actualizada");

            // The stack holds at most one entry of each consecutive kind; returning to Main
            // replaces a Popup or Search top instead of pushing, so the depth does not grow.
            if (_windowStack.Count == 0) // NOTE: estado inicial
            {
                _windowStack.Push(WindowType.Main);
            }
            else if (_windowStack.Peek() == WindowType.Main) // NOTE: cambio al tipo actual
            {
                _logger.Debug($"{eventName}:: se ignora porque WindowMain ya fue handled previemente por estar en 1er plano");
            }
            else if (_windowStack.Peek() == WindowType.Popup) // NOTE: desde popup
            {
                _logger.Debug($"{eventName}:: se ignora porque WindowMain obtiene el focus desde WindowPoup");
                _windowStack.Pop();
                _windowStack.Push(WindowType.Main);
            }
            else if (_windowStack.Peek() == WindowType.Search) // NOTE: desde busqueda
            {
                _logger.Debug($"{eventName}:: WindowMain obtiene el focus desde WindowSearch");
                _windowStack.Pop();
                _windowStack.Push(WindowType.Main);
            }
        }

        /// <summary>
        /// Handler para cuando se da clic en una recomedación de Venta Cruzada.
        /// </summary>
        private void OnVentasCruzadasClicked(object sender, (string Codigo, Guid TraceId, UIntPtr WindowHandleValue) eventData)
        {
            string eventName = "EventVentasCruzadasClicked";
            _logger.Info($"{eventName}:: evento recibido con código: '{eventData.Codigo}' traceId={eventData.TraceId} vw={eventData.WindowHandleValue}");
            // The popup is closed before the wait and the focus change, so the key strokes that
            // follow reach the main window rather than the popup.
            _popupService.ClosePopup();
            SetCruzadaClicked(true);

            // Remembers that the same recommendation also had substitutes, so that popup can
            // follow this one.
            if (PopupFlowManager.TieneSustitutivas == true)
            {
                _logger.Info($"{eventName}:: se establece la recomendación de sustitutiva en TRUE");
                FarmaticControlFocusEventHelper.SetCurrentRecomendacionHasSustitutiva(true);
            }

            _logger.Trace($"{eventName}:: sleep {_popupAfterClickedWaitMs}ms antes procesar el evento");
            // Blocks the event thread for the configured wait (250 ms by default) to let the popup
            // close and focus settle before typing.
            System.Threading.Thread.Sleep(_popupAfterClickedWaitMs);

            // NOTE: me aseguro de mover Farmatic a primer plano
            if (!WinUI.SetForegroundWindowWithRetry(_hwndMainApplication))
            {
                _logger.Error($"{eventName}::No se pudo establecer en 1er plano la ventana principal para escribir");
            }

            _logger.Debug($"{eventName}:: handling con código: '{eventData.Codigo}'");

            if (FarmaticControlFocusEventHelper.IsFromRelaunchedPopup())
            {
                // Coming back from a relaunched popup in fast scanner mode, one Up moves back to
                // the line before writing on the next one.
                if (Farmatic.IsVentaRapidaScanner())
                {
                    SendKeys.SendWait($"{{UP}}");
                }

                FarmaticControlFocusEventHelper.ClearFromRelaunchedPopup();
            }

            // NOTE: escribe en línea siguiente el valor de código nacional
            FarmaticWindowFarmaciaHelper.EscribirCodigoNacionalSiguienteLinea(_hwndMainApplication, eventData.Codigo);

            // Recording the choice runs in the background so it does not delay the typed input.
            Task.Run(() =>
            {
                FarmaticControlFocusEventHelper.WriteRecomendacionSeleccionada(eventData.TraceId, eventData.WindowHandleValue, "vc", eventData.Codigo);
            });

            _logger.Info($"{eventName}:: código '{eventData.Codigo}' agregado en minuta de venta");
        }

        /// <summary>
        /// Handler para cuando se da clic en una recomedación de Sustitución.
        /// </summary>
        private void OnSustitucionClicked(object sender, (string Codigo, Guid TraceId, UIntPtr WindowHandleValue) eventData)
        {
            string eventName = "EventSustitucionClicked";
            _logger.Info($"{eventName}:: evento recibido con código: '{eventData.Codigo}' traceId={eventData.TraceId} vw={eventData.WindowHandleValue}");
            _popupService.ClosePopup();
            SetSustitucionClicked(true);

            if (PopupFlowManager.TieneCruzadas == true)
            {
                _logger.Info($"{eventName}:: se establece la recomendación de cruzada en TRUE");
                FarmaticControlFocusEventHelper.SetCurrentRecomendacionHasCruzada(true);
            }

            _logger.Trace($"{eventName}:: sleep {_popupAfterClickedWaitMs}ms antes procesar el evento");
            System.Threading.Thread.Sleep(_popupAfterClickedWaitMs);

            // NOTE: me aseguro de mover Farmatic a primer plano
            if (!WinUI.SetForegroundWindowWithRetry(_hwndMainApplication))
            {
                _logger.Error($"{eventName}::No se pudo establecer en 1er plano la ventana principal para escribir");
            }

            _logger.Debug($"{eventName}:: handling con código: '{eventData.Codigo}'");

            // From a relaunched popup the cursor is moved up once, and once more when Farmatic's
            // key-up count is above 1, to reach the code field of the line being replaced.
            if (FarmaticControlFocusEventHelper.IsFromRelaunchedPopup())
            {
                SendKeys.SendWait($"{{UP}}");
                if (Farmatic.GetKeyUpCount() > 1) // NOTE: regresa de cantidad a código-desc para escritura código
                {
                    SendKeys.SendWait($"{{UP}}");
                }
                FarmaticControlFocusEventHelper.ClearFromRelaunchedPopup();
            }

            // NOTE: sustituye el código nacional SEL-UP + CN:11010
            FarmaticWindowFarmaciaHelper.EscribirCodigoNacionalLineaActual(_hwndMainApplication, eventData.Codigo);

            Task.Run(() =>
            {
                FarmaticControlFocusEventHelper.WriteRecomendacionSeleccionada(eventData.TraceId, eventData.WindowHandleValue, "vs", eventData.Codigo);
            });

            _logger.Info($"{eventName}:: código '{eventData.Codigo}' susituye al previo en minuta de venta");
        }

        /// <summary>
        /// Handler para evento de carga de listado de ArticleHelper en popup Sustitutivas.
        /// </summary>
        private void OnSustitutivasFilled(object sender, (int ItemCount, Guid TraceId, UIntPtr WindowHandleValue) eventData)
        {
            string eventName = "EventSustitutivasFilled";
            _logger.Info($"{eventName}:: evento recibido con: items={eventData.ItemCount} traceId={eventData.TraceId} vw={eventData.WindowHandleValue}");

            Task.Run(() =>
            {
                FarmaticControlFocusEventHelper.WriteRealItemsForOperacion(eventData.TraceId, eventData.WindowHandleValue, "fs", eventData.ItemCount);
            });
        }

        /// <summary>
        /// Handler para evento de carga del listado de ArticleHelper en popup Cruzadas.
        /// </summary>
        private static void OnCruzadasFilled(object sender, (int ItemCount, Guid TraceId, UIntPtr WindowHandleValue) eventData)
        {
            string eventName = "EventCruzadasFilled";
            _logger.Info($"{eventName}:: evento recibido con: items={eventData.ItemCount} traceId={eventData.TraceId} vw={eventData.WindowHandleValue}");

            Task.Run(() =>
            {
                FarmaticControlFocusEventHelper.WriteRealItemsForOperacion(eventData.TraceId, eventData.WindowHandleValue, "fc", eventData.ItemCount);
            });
        }

        /// <summary>
        /// Static flags are shared by all instances and read by other helpers; this class only ever
        /// sets them to true.
        /// </summary>
        public static void SetSustitucionClicked(bool value)
        {
            _sustitucionClicked = value;
        }

        public static bool IsSustitucionClicked()
        {
            return _sustitucionClicked;
        }

        public static void SetCruzadaClicked(bool value)
        {
            _cruzadaClicked = value;
        }

        public static bool IsCruzadaClicked()
        {
            return _cruzadaClicked;
        }

        public static bool IsCodigoNacionalWrote()
        {
            return _codigoNacionalWrote;
        }

        public static void SetCodigoNacionalWrote(bool value)
        {
            _codigoNacionalWrote = value;
        }

        /// <summary>
        /// Devuelve la referencia a la ventana principal por si nos hace falta.
        /// </summary>
        /// <returns>hwnd</returns>
        internal static IntPtr GetMainApplicationHanlder()
        {
            return _hwndMainApplication;
        }
    }

    /// <summary>
    /// Opciones de configuración para la ventana principal de Farmatic.
    /// </summary>
    internal record WindowOptions
    {
        /// <summary>
        /// Propiedad para obtener o establecer el título de la ventana principal de Farmatic.
        /// </summary>
        public required string WindowMain { get; init; }

        /// <summary>
        /// Propiedad para obtener o establecer el título de la ventana principal de Farmatic por su patrón
        /// </summary>
        public required string WindowMainPattern { get; init; }
    }
}
