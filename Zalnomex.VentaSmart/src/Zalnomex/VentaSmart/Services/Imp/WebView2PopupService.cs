/*
 * Shows a WebView2 popup over the sales application and turns the page's messages back into .NET
 * events. The constructor builds the BrowserForm and registers HandleWebMessage with the shared
 * BrowserManager. Initialize must then supply the SynchronizationContext, because ShowPopup,
 * ShowPopupForUrl, HidratarPopup and the __close path all post their work through it. ShowPopup
 * builds a query string with the product code, encoded token, API URL, trace id and sale-window
 * handle, and the page echoes the trace id and handle back in its notify messages.
 * HandleWebMessage parses each JSON message, dispatches on its method name, validates the string
 * arguments and raises the matching event on a pool thread, while PopupCoordinator is told when a
 * popup becomes ready or is closed.
 */
using System;
using System.Threading;
using NLog;
using NLog.Fluent;
using Zalnomex.VentaSmart.Components;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using static Zalnomex.VentaSmart.Helpers.Win32;
using Newtonsoft.Json;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Zalnomex.VentaSmart.Services.Imp
{
    public class WebView2PopupService : IPopupService
    {
        #region Properties / Fields

        /// <summary>
        /// Stays null until Initialize runs. Before that, ShowPopup and ShowPopupForUrl throw to
        /// their caller from the Post call, while HidratarPopup and the __close message catch the
        /// failure and only log it.
        /// </summary>
        private SynchronizationContext _syncContext;
        /// <summary>
        /// Base address of the popup page. ShowPopup appends its own query string to it, so it
        /// should not already carry one.
        /// </summary>
        public readonly string _urlPopup;
        private readonly string _urlApi;
        /// <summary>
        /// Holds the token plus a trailing colon, Base64 encoded, which is the same shape as an
        /// HTTP Basic credential with an empty password. It is handed to the page in the URL and is
        /// not sent as a header from here.
        /// </summary>
        private readonly string _token;
        /// <summary>
        /// The single form this service shows and hides. It is created in the constructor and only
        /// really closed by DisposePopup.
        /// </summary>
        private BrowserForm _popupForm;


        /// <summary>
        /// The tuple carries the product code, the trace id echoed back by the page and the
        /// sale-window handle, so a subscriber can tell which sale a click belongs to.
        /// </summary>
        public event EventHandler<(string, Guid, nuint)> VentasCruzadasClicked;
        public event EventHandler<(string, Guid, nuint)> SustitucionClicked;
        /// <summary>
        /// The int is the item count the page reports for its substitute list, together with the
        /// same trace id and window handle.
        /// </summary>
        public event EventHandler<(int, Guid, nuint)> SustitutivasFilled;

        /// <summary>
        /// Same payload shape as SustitutivasFilled, but for the cross-sale list.
        /// </summary>
        public event EventHandler<(int, Guid, nuint)> CruzadasFilled;

        private readonly Logger _logger = LogManager.GetCurrentClassLogger();

        #endregion

        #region Constructor

        /// <summary>
        /// Keeps the URLs, encodes the token, creates the popup form and routes the shared
        /// browser's web messages to HandleWebMessage. A failure in any step is logged and
        /// rethrown, so the caller gets no instance.
        /// </summary>
        public WebView2PopupService(string urlPoup, string urlApi, string token)
        {
            _urlPopup = urlPoup;
            _urlApi = urlApi;
            // Example: a token "abc" becomes the bytes of "abc:" and is stored as "YWJjOg==".
            _token = Convert.ToBase64String(Encoding.UTF8.GetBytes(token + ":"));

            try
            {
                // Inicializar el formulario (que usará el singleton del browser)
                _popupForm = new BrowserForm();

                // Suscribir el WebMessage handler del BrowserManager
                BrowserManager.Instance.SetWebMessageHandler(HandleWebMessage);
            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                // A bare throw keeps the original exception and its stack trace for the caller.
                throw;
            }
        }

        #endregion

        #region Public methods (API)

        /// <summary>
        /// Must run before any popup is shown. If it is given null, it creates a
        /// WindowsFormsSynchronizationContext on the calling thread and installs it there. Posted
        /// work then runs on that thread whenever it pumps Windows messages.
        /// </summary>
        public void Initialize(SynchronizationContext syncContext)
        {
            if (syncContext == null)
            {
                _logger.Warn($"SynchronizationContext proporcionado es null, creando WindowsFormsSynchronizationContext de emergencia");
                syncContext = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(syncContext);
            }
            _syncContext = syncContext;
        }

        // Llamar desde el método (que corre en el hilo STA)
        public void ShowPopup(string codigoNacional, IntPtr hAppMainwnd, Guid traceId, IntPtr hVentaWnd, bool sustitutivaDisabled, bool cruzadaDisabled)
        {
            // The method queues the work and returns at once. The lambda is async void, so an
            // exception after the await can only be seen by its own catch, which is why the whole
            // body is wrapped in try.
            _syncContext.Post(async _ =>
            {
                try
                {
                    _logger.Info($"[trace={traceId}, vw={hVentaWnd}] Mostrando popup con código nacional: {codigoNacional}");
                    // The flags are written as lowercase literals because bool.ToString() would
                    // give True or False in the query string.
                    var susDisabled = sustitutivaDisabled ? "true" : "false";
                    var cruDisabled = cruzadaDisabled ? "true" : "false";

                    // traceId and vWnd are passed to the page so that it echoes them back in its
                    // notify messages, which is how clicks are routed to the right sale window.
                    // The values are URL-escaped, so a '+' in the token reaches the page as it is.
                    string url = $"{_urlPopup}?product={Uri.EscapeDataString(codigoNacional)}&token={Uri.EscapeDataString(_token)}&apiUrl={Uri.EscapeDataString(_urlApi)}&traceId={traceId}&vWnd={hVentaWnd}&sustitutivaDisabled={susDisabled}&cruzadaDisabled={cruDisabled}";
                    // Masks the escaped form of the token, because that is how it appears inside
                    // url. The raw Base64 text differs from it whenever it contains '+', '/' or
                    // '='.
                    var urlLog = url.Replace(Uri.EscapeDataString(_token), "***");
                    _logger.Debug($"Cargando URL en el formulario BrowserForm: {urlLog}");


                    // 1. Mostrar primero para que window.opener apunte a VentaSmart
                    var browser = BrowserManager.Instance.Browser;
                    browser.Show();
                    _popupForm.Show(hAppMainwnd);

                    // 2. Esperar inicialización y navegar.
                    if (!BrowserManager.Instance.IsCoreInitialized)
                    {
                        _logger.Debug("Esperando inicialización de CoreWebView2 antes de navegar...");
                        // The await resumes on the posted context, so Navigate below still runs on
                        // the UI thread.
                        await BrowserManager.Instance.WaitForCoreInitialization();
                    }

                    // Navigate only starts loading the page. Whatever the page reports afterwards
                    // arrives later through HandleWebMessage.
                    browser.CoreWebView2.Navigate(url);
                    _logger.Debug($"browser navigate {urlLog}");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error en ShowPopup");
                }
            }, null);
        }

        // Mostrar popup de promocion
        public void ShowPopupForUrl(string url, string codigoNacional, IntPtr hAppMainwnd)
        {
            // Follows the same show, wait and navigate sequence as ShowPopup. Here the caller
            // supplies the complete URL, so no query string, token, trace id or window handle is
            // added, and the URL is logged unmasked.
            _syncContext.Post(async _ =>
            {
                try
                {
                    _logger.Info($"[mw={hAppMainwnd}] Mostrando popup promocion de cn={codigoNacional} url={url}");
                    _logger.Debug($"Cargando URL en el formulario BrowserForm: {url}");

                    // 1. Mostrar primero para que window.opener apunte a VentaSmart
                    var browser = BrowserManager.Instance.Browser;
                    browser.Show();
                    _popupForm.Show(hAppMainwnd);

                    // 2. Esperar inicialización y navegar.
                    if (!BrowserManager.Instance.IsCoreInitialized)
                    {
                        _logger.Debug("Esperando inicialización de CoreWebView2 antes de navegar...");
                        await BrowserManager.Instance.WaitForCoreInitialization();
                    }

                    browser.CoreWebView2.Navigate(url);
                    _logger.Debug($"browser navigate {url}");
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Error en ShowPopupForUrl");
                }
            }, null);
        }

        /// <summary>
        /// Hides the form rather than closing it, so the same form and browser can be shown again.
        /// If Invoke fails, for example because the form's handle is gone, the exception is logged
        /// as a warning.
        /// </summary>
        public void ClosePopup()
        {
            _logger.Debug("Cerrando popup");
            try
            {
                // The click handlers call this from a pool thread; the form is hidden on its own thread.
                _popupForm?.Invoke(new Action(_popupForm.Hide));
            }
            catch (Exception ex)
            {
                _logger.Warn("popup ya no está visible: " + ex.Message);
            }

            // Runs outside the try, so the coordinator is released even when the form could not be
            // hidden.
            PopupCoordinator.CerrarPopup();
        }

        /// <summary>
        /// Calls Hide directly, without Invoke, so it must be called on the form's own thread,
        /// unlike ClosePopup. Like ClosePopup, it always notifies PopupCoordinator.
        /// </summary>
        public void HidePopup()
        {
            _logger.Debug("HidePopup()");
            try
            {
                _popupForm?.Hide();
            }
            catch (Exception ex)
            {
                _logger.Warn("HidePopup: " + ex.Message);
            }
            PopupCoordinator.CerrarPopup();
        }

        /// <summary>
        /// Serializes datos with Json.NET on the caller's thread, then posts a script that calls
        /// funcionJs with that JSON as its only argument. Example: funcionJs "render" with datos
        /// new[] { 1, 2 } runs render([1,2]). If the core is not initialized yet, the call is
        /// dropped with a warning and is not queued.
        /// </summary>
        public void HidratarPopup(string funcionJs, object datos)
        {
            string json;
            try
            {
                json = JsonConvert.SerializeObject(datos);
                _logger.Trace("Ejecutando JS....: " + funcionJs + " con " + json);

                _syncContext.Post(_ =>
                {
                    try
                    {
                        var browser = BrowserManager.Instance.Browser;
                        if (BrowserManager.Instance.IsCoreInitialized)
                        {
                            // The JSON text is a valid JavaScript literal, so it can be pasted
                            // straight into the call expression without further escaping.
                            browser.CoreWebView2.ExecuteScriptAsync(funcionJs + "(" + json + ")");
                            _logger.Debug("Ejecutado JS: " + funcionJs);
                        }
                        else
                        {
                            _logger.Warn("CoreWebView2 no inicializado al intentar hidratar");
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn(ex, "Error al hidratar popup con función JS: " + funcionJs);
                    }
                }, null);
            }
            catch (Exception ex)
            {
                // Catches serialization errors and also a Post that fails, such as one made before
                // Initialize has set _syncContext.
                _logger.Warn(ex, "Error al serializar datos para función JS: " + funcionJs);
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Receives every web message from the browser. Parse errors and handler exceptions are all
        /// logged here, so none of them escapes into the WebView2 callback. Example:
        /// {"method":"notifySustitucion","args":["123456","&lt;guid&gt;","4242"]} reaches
        /// HandleNotifySustitucion.
        /// </summary>
        private void HandleWebMessage(string message)
        {
            try
            {
                // Parsear el mensaje JSON de receiveMessage.
                // Formatos esperados:
                //   { method: 'nombreFuncion', args: ['a', 'b'] }   ← desde receiveMessage JS
                //   { method: '__console', args: ['log', msg] }     ← console.log/warn/error interceptado
                //   { method: '__close' }                           ← botón X de la barra flotante
                var json = JObject.Parse(message);
                var method = json["method"]?.ToString();
                // A missing args field gives an empty array, so each handler's length check
                // returns quietly. Non-string items are converted to strings where Json.NET can do
                // so, and otherwise throw into the catch below.
                var args = json["args"]?.ToObject<string[]>() ?? Array.Empty<string>();

                _logger.Debug($"HandleWebMessage: method={method}, args=[{string.Join(", ", args)}]");

                switch (method)
                {
                    case "__console":
                        HandleConsoleMessage(args);
                        break;
                    case "notifyVentasCruzadas":
                        HandleNotifyVentasCruzadas(args);
                        break;
                    case "notifySustitucion":
                        HandleNotifySustitucion(args);
                        break;
                    case "notifySustitutivasItemsFilled":
                        HandleNotifySustitutivasItemsFilled(args);
                        break;
                    case "notifyCruzadasItemsFilled":
                        HandleNotifyCruzadasItemsFilled(args);
                        break;
                    case "notifyPopupReady":
                        HandleNotifyPopupReady(args);
                        break;
                    case "__close":
                        _logger.Info("Cerrando popup por click en botón X (JS → __close)");
                        // Posted back to the context rather than called inline, so ClosePopup runs
                        // on that thread after this handler has returned.
                        _syncContext.Post(_ => ClosePopup(), null);
                        break;
                    default:
                        _logger.Warn($"HandleWebMessage: método desconocido '{method}'");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, $"Error procesando WebMessage: {message}");
            }
        }

        /// <summary>
        /// Procesa logs de console.log/warn/error interceptados en JS y los reenvía a NLog.
        /// </summary>
        private void HandleConsoleMessage(string[] args)
        {
            // Messages with fewer than two items are ignored. Levels other than log, warn and
            // error, such as info, are dropped without any log line.
            if (args.Length < 2) return;
            var nivel = args[0];
            var texto = args[1];

            switch (nivel)
            {
                case "log": _logger.Debug($"[JS] {texto}"); break;
                case "warn": _logger.Warn($"[JS] {texto}"); break;
                case "error": _logger.Error($"[JS] {texto}"); break;
            }
        }

        /// <summary>
        /// Expects [code, traceId, vWnd] as strings, and ignores any extra items. vWnd is checked
        /// before traceId, so a message that is bad in both only logs the vWnd warning. Example:
        /// "4242" parses to 4242, while "-1" or "0x10" fails and nothing is raised.
        /// </summary>
        private void HandleNotifyVentasCruzadas(string[] args)
        {
            if (args.Length < 3) return;
            var codNacional = args[0];
            var traceId = args[1];
            var vWnd = args[2];
            _logger.Info($"Evento VentasCruzadasClicked disparado desde JS con código: {codNacional} traceId=[{traceId}] vw={vWnd}");
            if (!nuint.TryParse(vWnd, out var vWndValue))
            {
                _logger.Warn($"VentasCruzadasClicked No se ha podido convertir el valor de vWnd a nuint: {vWnd}");
                return;
            }

            if (!Guid.TryParse(traceId, out var traceIdValue))
            {
                _logger.Warn($"VentasCruzadasClicked No se ha podido convertir el valor de traceId a Guid: {traceId}");
                return;
            }

            HandleVentasCruzadas(codNacional, traceIdValue, vWndValue);
        }

        /// <summary>
        /// Same argument layout and validation order as HandleNotifyVentasCruzadas, but it ends in
        /// the substitution event.
        /// </summary>
        private void HandleNotifySustitucion(string[] args)
        {
            if (args.Length < 3) return;
            var codNacional = args[0];
            var traceId = args[1];
            var vWnd = args[2];
            _logger.Info($"Evento Sustitucion disparado desde JS con código: {codNacional} traceId=[{traceId}] vw={vWnd}");
            if (!nuint.TryParse(vWnd, out var vWndValue))
            {
                _logger.Warn($"Sustitucion No se ha podido convertir el valor de vWnd a nuint: {vWnd}");
                return;
            }

            if (!Guid.TryParse(traceId, out var traceIdValue))
            {
                _logger.Warn($"Sustitucion No se ha podido convertir el valor de traceId a Guid: {traceId}");
                return;
            }

            HandleSustitucion(codNacional, traceIdValue, vWndValue);
        }

        /// <summary>
        /// Expects [items, traceId, vWnd]. The count is checked last, so "3" gives 3, while "3.0"
        /// or an empty string is rejected only after the handle and trace id have passed.
        /// </summary>
        private void HandleNotifySustitutivasItemsFilled(string[] args)
        {
            if (args.Length < 3) return;
            var items = args[0];
            var traceId = args[1];
            var vWnd = args[2];
            _logger.Info($"Evento SustitutivasFilled disparado desde JS con items={items} traceId=[{traceId}] vw={vWnd}");
            if (!nuint.TryParse(vWnd, out var vWndValue))
            {
                _logger.Warn($"SustitutivasFilled No se ha podido convertir el valor de vWnd a nuint: {vWnd}");
                return;
            }

            if (!Guid.TryParse(traceId, out var traceIdValue))
            {
                _logger.Warn($"SustitutivasFilled No se ha podido convertir el valor de traceId a Guid: {traceId}");
                return;
            }

            if (!int.TryParse(items, out var itemsValue))
            {
                _logger.Warn($"SustitutivasFilled No se ha podido convertir el valor de items a int: {items}");
                return;
            }
            HandleSustitutivasFilled(itemsValue, traceIdValue, vWndValue);
        }

        /// <summary>
        /// Same layout and validation order as the substitute count handler, but it feeds
        /// CruzadasFilled.
        /// </summary>
        private void HandleNotifyCruzadasItemsFilled(string[] args)
        {
            if (args.Length < 3) return;
            var items = args[0];
            var traceId = args[1];
            var vWnd = args[2];
            _logger.Info($"Evento CruzadasFilled disparado desde JS con items={items} traceId=[{traceId}] vw={vWnd}");
            if (!nuint.TryParse(vWnd, out var vWndValue))
            {
                _logger.Warn($"CruzadasFilled No se ha podido convertir el valor de vWnd a nuint: {vWnd}");
                return;
            }

            if (!Guid.TryParse(traceId, out var traceIdValue))
            {
                _logger.Warn($"CruzadasFilled No se ha podido convertir el valor de traceId a Guid: {traceId}");
                return;
            }

            if (!int.TryParse(items, out var itemsValue))
            {
                _logger.Warn($"CruzadasFilled No se ha podido convertir el valor de items a int: {items}");
                return;
            }
            HandleCruzadasFilled(itemsValue, traceIdValue, vWndValue);
        }

        /// <summary>
        /// Only the first item is read. A valid Guid marks that trace as ready in PopupCoordinator,
        /// and no event is raised.
        /// </summary>
        private void HandleNotifyPopupReady(string[] args)
        {
            if (args.Length < 1) return;
            var traceId = args[0];
            _logger.Info($"Evento PopupReady disparado desde JS con traceId=[{traceId}]");

            if (!Guid.TryParse(traceId, out var traceIdValue))
            {
                _logger.Warn($"PopupReady No se ha podido convertir el valor de traceId a Guid: {traceId}");
                return;
            }
            PopupCoordinator.MarcarListo(traceIdValue);
        }

        /// <summary>
        /// Public, so the event can also be raised without a web message. Task.Run moves the invoke
        /// to a pool thread, so subscribers do not block the browser callback and must marshal to
        /// the UI themselves.
        /// </summary>
        public void HandleVentasCruzadas(string codigo, Guid traceId, nuint vWnd)
        {
            Task.Run(() =>
            {
                _logger.Info($"WebView2Popup::Evento VentasCruzadasClicked disparado con código: {codigo} traceId=[{traceId}] vw={vWnd}");
                VentasCruzadasClicked?.Invoke(this, (codigo, traceId, vWnd));
            });
        }

        /// <summary>
        /// Same pool-thread pattern as HandleVentasCruzadas, but it raises SustitucionClicked.
        /// </summary>
        public void HandleSustitucion(string codigo, Guid traceId, nuint vWnd)
        {
            Task.Run(() =>
            {
                _logger.Info($"WebView2Popup::Evento SustitucionClicked disparado con código: {codigo} traceId=[{traceId}] vw={vWnd}");
                SustitucionClicked?.Invoke(this, (codigo, traceId, vWnd));
            });
        }

        /// <summary>
        /// Raises SustitutivasFilled on a pool thread with the parsed item count.
        /// </summary>
        public void HandleSustitutivasFilled(int items, Guid traceId, nuint vWnd)
        {
            Task.Run(() =>
            {
                _logger.Info($"WebView2Popup::Evento SustitutivasFilled disparado con items={items} traceId=[{traceId}] vw={vWnd}");
                SustitutivasFilled?.Invoke(this, (items, traceId, vWnd));
            });
        }

        /// <summary>
        /// Raises CruzadasFilled on a pool thread with the parsed item count.
        /// </summary>
        public void HandleCruzadasFilled(int items, Guid traceId, nuint vWnd)
        {
            Task.Run(() =>
            {
                _logger.Info($"WebView2Popup::Evento CruzadasFilled disparado con items={items} traceId=[{traceId}] vw={vWnd}");
                CruzadasFilled?.Invoke(this, (items, traceId, vWnd));
            });
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Force-closes the form if it still exists and is not disposed, then disposes the browser
        /// shared through BrowserManager.Instance. That shared browser is also the one used by the
        /// other methods of this class.
        /// </summary>
        public void DisposePopup()
        {
            // Cerrar el form si está abierto (esto automáticamente desvincula el Browser)
            if (_popupForm != null && !_popupForm.IsDisposed)
            {
                // El form validará si puede cerrarse
                _popupForm?.ForceClose();
            }

            BrowserManager.Instance.Dispose();
        }

        #endregion
    }
}
