using NLog;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Helpers;

namespace Zalnomex.VentaSmart.Components;

/// <summary>
/// Process-wide singleton that owns the single WebView2 shared by every BrowserForm.
/// </summary>
internal class BrowserManager
{
    // Uso de Lazy<T> para instanciar perezosamente el BrowserManager.
    // Esto garantiza que la instancia no se cree hasta que sea necesaria (patrón Singleton).
    private static readonly Lazy<BrowserManager> _instance = new Lazy<BrowserManager>(() => new BrowserManager());
    public static BrowserManager Instance => _instance.Value;

    public WebView2 Browser { get; private set; }
    private bool _initialized = false;
    private TaskCompletionSource<bool> _coreInitTcs = new TaskCompletionSource<bool>();
    public Task WaitForCoreInitialization() => _coreInitTcs.Task;
    private bool _coreInitialized = false;
    public bool IsCoreInitialized => _coreInitialized;

    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    // Callback para procesar WebMessages recibidos desde el JS del popup embebido
    private Action<string> _webMessageHandler;

    // Constructor privado para evitar instanciación directa
    private BrowserManager()
    {
    }

    /// <summary>
    /// Inicializa el control WebView2 de forma perezosa.
    /// Remueve la necesidad de almacenar el ambiente; se asume que la configuración se realiza desde afuera.
    /// </summary>
    /// <param name="initialUrl">URL inicial a cargar ("about:blank" no navega).</param>
    public void Initialize(string initialUrl = "about:blank")
    {
        // Idempotent; Browser stays null until this runs, so it must precede any form
        // construction.
        if (_initialized)
            return;

        // CreationProperties must be set before CoreWebView2 is created, which setting Source
        // starts.
        Browser = new WebView2();

        // Configurar las propiedades de creación (UserDataFolder) antes de la inicialización de CoreWebView2
        Browser.CreationProperties = new CoreWebView2CreationProperties
        {
            UserDataFolder = Path.Combine(Path.GetTempPath(), "Zalnomex.VentaSmart.WebView2")
        };

        // El browser usa todo el espacio del formulario
        Browser.Dock = DockStyle.Fill;

        // Iniciar inmediatamente la navegación a la URL
        if (initialUrl != "about:blank")
        {
            Browser.Source = new Uri(initialUrl);
        }

        _initialized = true;
    }

    /// <summary>
    /// Inicializa el CoreWebView2 del WebView2. Debe llamarse antes de usar notifyPopupReady
    /// o hidratarPopup. Es idempotente: si ya fue inicializado, retorna inmediatamente.
    /// </summary>
    public async Task EnsureCoreWebView2InitializedAsync()
    {
        // Concurrent callers before completion each call EnsureCoreWebView2Async.
        if (_coreInitialized) return;
        // A failed earlier attempt leaves its exception in the task; a new attempt gets a new one.
        if (_coreInitTcs.Task.IsFaulted) _coreInitTcs = new TaskCompletionSource<bool>();
        try
        {
            // Entorno y opciones por defecto.
            await Browser.EnsureCoreWebView2Async(null, null);
            // Registrar shim de compatibilidad: convierte chrome.webview.hostObjects.external
            // (la convención de WebView2) en un objeto window.external que el HTML del
            // popup puede llamar directamente (notifyVentasCruzadas, notifySustitucion, etc.)
            InjectExternalObjectShim();
            // Scripts are registered before _coreInitialized is set. Document-created scripts only
            // apply to documents created after registration.
            InjectConsoleLogger();
            _coreInitialized = true;
            // WaitForCoreInitialization waiters get success, or the same exception, which is also
            // rethrown to the caller.
            _coreInitTcs.TrySetResult(true);
            _logger.Debug("WebView2 CoreWebView2 inicializado correctamente");
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Error al inicializar WebView2 CoreWebView2");
            _coreInitTcs.TrySetException(ex);
            throw;
        }
    }

    /// <summary>
    /// Registra un handler que se invoca cada vez que el JS del popup embebido
    /// envía un WebMessage via window.chrome.webview.postMessage(...).
    /// </summary>
    public void SetWebMessageHandler(Action<string> handler)
    {
        _webMessageHandler = handler;
    }

    /// <summary>
    /// Inyecta un objeto JavaScript 'external' en el navegador que emula la API de
    /// window.external) usando WebView2.
    /// Cada vez que JS llama external.notifyXxx(), dispara un WebMessageReceived
    /// y el BrowserManager lo rutea hacia el handler registrado.
    /// </summary>
    private void InjectExternalObjectShim()
    {
        Browser.CoreWebView2.WebMessageReceived += (sender, args) =>
        {
            try
            {
                // The posted JS object arrives as JSON, such as
                // {"method":"notifyPopupReady","args":["id"]}. With no handler set, messages are
                // only logged.
                string json = args.WebMessageAsJson;
                _logger.Debug($"[JS->C#] WebMessage: {json}");
                _webMessageHandler?.Invoke(json);
            }
            catch (Exception ex)
            {
                // Caught so a handler failure does not escape the WebView2 event.
                _logger.Error(ex, "Error procesando WebMessage de JS");
            }
        };

        // WindowCloseRequested: el HTML llama window.close() cuando el usuario pulsa X
        // En WebView2, window.close() dispara este evento en el host. Hay que cerrar
        // el formulario y limpiar el popup desde aquí, sin depender de JS inyectado.
        Browser.CoreWebView2.WindowCloseRequested += (sender, args) =>
        {
            _logger.Debug("WindowCloseRequested recibido desde JS (window.close)");
            // FindForm returns null while the browser is not hosted, and then nothing happens.
            var form = Browser.FindForm();
            if (form != null && !form.IsDisposed)
            {
                form.Hide();
                PopupCoordinator.CerrarPopup();
            }
        };

        // Script que se inyecta antes de cargar cualquier página.
        // Actúa como shim de compatibilidad para el HTML del popup embebido.
        string shimScript = @"
            window.external = {
                notifyVentasCruzadas: function(codigo, traceId, vWnd) {
                    window.chrome.webview.postMessage({
                        method: 'notifyVentasCruzadas',
                        args: [String(codigo), String(traceId), String(vWnd)]
                    });
                    return Promise.resolve(true);
                },
                notifySustitucion: function(codigo, traceId, vWnd) {
                    window.chrome.webview.postMessage({
                        method: 'notifySustitucion',
                        args: [String(codigo), String(traceId), String(vWnd)]
                    });
                    return Promise.resolve(true);
                },
                notifySustitutivasItemsFilled: function(items, traceId, vWnd) {
                    window.chrome.webview.postMessage({
                        method: 'notifySustitutivasItemsFilled',
                        args: [String(items), String(traceId), String(vWnd)]
                    });
                    return Promise.resolve(true);
                },
                notifyCruzadasItemsFilled: function(items, traceId, vWnd) {
                    window.chrome.webview.postMessage({
                        method: 'notifyCruzadasItemsFilled',
                        args: [String(items), String(traceId), String(vWnd)]
                    });
                    return Promise.resolve(true);
                },
                notifyPopupReady: function(traceId) {
                    window.chrome.webview.postMessage({
                        method: 'notifyPopupReady',
                        args: [String(traceId)]
                    });
                    return Promise.resolve(true);
                }
            };

            // Interceptar window.close() para que siempre cierre via postMessage.
            // WindowCloseRequested de WebView2 solo funciona la primera vez;
            // después de hide/show del form, deja de dispararse.
            window.close = function() {
                console.log('window.close interceptado -> enviando __close via postMessage');
                window.chrome.webview.postMessage({method:'__close', args:[]});
            };
        ";

        // Every shim argument is coerced to a string, and the returned promise resolves true at
        // once without waiting for the host. Names starting with "__" are reserved for
        // host-internal messages.
        Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(shimScript);
        _logger.Debug("JS shim 'external' inyectado para compatibilidad con WebView2");

        // Estilos: icono X para cerrar. El cierre se maneja via postMessage.
        string closeButtonScript = @"
            (function() {
                var style = document.createElement('style');
                style.textContent = `
                    .iconoCerrar {
                        font-family: Arial, sans-serif !important;
                        font-style: normal !important;
                        font-size: 22px !important;
                        font-weight: bold !important;
                        cursor: pointer !important;
                        color: #333 !important;
                        z-index: 9999 !important;
                        padding: 5px 10px !important;
                    }
                    .iconoCerrar::before {
                        content: ""\u00D7"" !important;
                    }
                `;
                document.head.appendChild(style);

                // Asegurar que el click cierre la ventana via postMessage
                document.addEventListener('click', function(e) {
                    if (e.target.classList.contains('iconoCerrar')) {
                        console.log('iconoCerrar clicked → enviando __close');
                        window.chrome.webview.postMessage({method:'__close', args:[]});
                    }
                });
            })();
        ";
        // The document-level click listener also covers .iconoCerrar elements added after load.
        Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(closeButtonScript);
    }

    /// <summary>
    /// Inyecta funciones console.log/warn/error que forwardean al host .NET via postMessage.
    /// El NLog Translator de la consola del embebido usa este primitivo para mostrarse en la consola de la aplicación.
    /// </summary>
    private void InjectConsoleLogger()
    {
        // Forwards console output joined by spaces, so objects arrive as "[object Object]". The
        // original console methods still run.
        string script = @"
            (function() {
                var origLog = console.log;
                var origWarn = console.warn;
                var origError = console.error;
                console.log = function() {
                    var msg = Array.prototype.slice.call(arguments).join(' ');
                    window.chrome.webview.postMessage({method:'__console', args:['log', msg]});
                    origLog.apply(console, arguments);
                };
                console.warn = function() {
                    var msg = Array.prototype.slice.call(arguments).join(' ');
                    window.chrome.webview.postMessage({method:'__console', args:['warn', msg]});
                    origWarn.apply(console, arguments);
                };
                console.error = function() {
                    var msg = Array.prototype.slice.call(arguments).join(' ');
                    window.chrome.webview.postMessage({method:'__console', args:['error', msg]});
                    origError.apply(console, arguments);
                };

                // Capturar errores JS no controlados (uncaught exceptions)
                window.onerror = function(msg, source, lineno, colno, error) {
                    var detail = msg + ' at ' + source + ':' + lineno + ':' + colno;
                    if (error && error.stack) detail += ' stack=' + error.stack;
                    window.chrome.webview.postMessage({method:'__console', args:['error', 'UNCAUGHT: ' + detail]});
                };

                // Capturar promesas rechazadas no controladas
                window.addEventListener('unhandledrejection', function(e) {
                    var reason = e.reason ? (e.reason.stack || e.reason.message || String(e.reason)) : 'unknown';
                    window.chrome.webview.postMessage({method:'__console', args:['error', 'UNHANDLED_REJECTION: ' + reason]});
                });
            })();
        ";
        Browser.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(script);

        // Diagnóstico: log tamaño del documento post-carga para detectar errores de layout
        Browser.CoreWebView2.NavigationCompleted += (sender, args) =>
        {
            _logger.Info($"NavigationCompleted: IsSuccess={args.IsSuccess}, HttpStatusCode={args.HttpStatusCode}, WebErrorStatus={args.WebErrorStatus}");
            if (args.IsSuccess)
            {
                // The PAGE_DIAG line carries at most the first 200 characters of visible text.
                Browser.CoreWebView2.ExecuteScriptAsync(@"
                        (function() {
                            var body = document.body;
                            var html = document.documentElement;
                            var info = 'DOM: title=' + document.title
                                + ' body.children=' + (body ? body.children.length : 0)
                                + ' body.scrollHeight=' + (body ? body.scrollHeight : 0)
                                + ' html.scrollHeight=' + (html ? html.scrollHeight : 0)
                                + ' visibleText=' + (body ? body.innerText.substring(0, 200) : '(no body)');
                            window.chrome.webview.postMessage({method:'__console', args:['log', 'PAGE_DIAG: ' + info]});
                        })();
                    ");
            }
        };
    }

    /// <summary>
    /// Dispose para liberar recursos administrados. Se recomienda llamarlo
    /// cuando ya no se necesite el navegador.
    /// </summary>
    public void Dispose()
    {
        // Resets both flags and the core init task so Initialize and core init can run again on a
        // new control.
        if (Browser != null)
        {
            Browser.Dispose();
            Browser = null!;
            _initialized = false;
            _coreInitialized = false;
            _coreInitTcs = new TaskCompletionSource<bool>();
        }
    }
}
