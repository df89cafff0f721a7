/*
 * Starts the Farmatic profile by reading startup options from configuration, building a SQL Server
 * connection string from connection data fetched through the REST service, and loading four "last
 * seen" ids for this workstation from the database. It then sets up the popup service on the
 * current thread's synchronization context and starts window monitoring through
 * FarmaticWindowService and WindowManager. After that it blocks in the WinForms message loop
 * behind a tray icon until "Salir" exits it. The static fields hold the shared state: the machine
 * name and connection string must be set before any of the InDb queries runs, and the public
 * Get/Set pairs expose the stored ids.
 */
using NLog;
using Zalnomex.VentaSmart.Application;
using Zalnomex.VentaSmart.Apps;
using Zalnomex.VentaSmart.Components;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Services;
using Zalnomex.VentaSmart.Services.Imp;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;

using Microsoft.Data.SqlClient;

namespace Zalnomex.VentaSmart;

class Farmatic
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Stays null until Run builds it from the REST connection data; every InDb query and
    /// GetConnectionStringDatabase read it.
    /// </summary>
    private static string _connectionString = null;

    private static string? _puestoName;

    private static int _keyUpCount;
    /// <summary>
    /// Used when Application:KeyUpCount is missing or is not an integer.
    /// </summary>
    private static int _keyUpCountDefault = 1; // default

    /// <summary>
    /// Stays false unless Application:VentaRapidaScanner parses as true.
    /// </summary>
    private static bool _ventaRapidaScanner; // default
    public const string ErpName = "Farmatic";
    /// <summary>
    /// Highest ids found for this workstation at startup, or 0 when the table has no matching row;
    /// the setters return the value they assign.
    /// </summary>
    private static int _lastCierreDeVentaNumber;
    private static int _lastVentaNumber;
    private static int _lastBorradoLineasVentaNumber;
    private static int _lastOperacionTemporalCanceledNumber;

    /// <summary>
    /// Set only when promotions are enabled, otherwise left null.
    /// </summary>
    private static string _promocionUrl;
    private static bool _isPromocionEnabled = false;

    public static string GetPromocionUrl() => _promocionUrl;
    public static bool IsPromocionEnabled() => _isPromocionEnabled;
    public static bool IsVentaRapidaScanner() => _ventaRapidaScanner;

    public static int GetLastCierreDeVentaNumber() => _lastCierreDeVentaNumber;
    public static int SetLastCierreDeVentaNumber(int cierreDeVentaNumber) => _lastCierreDeVentaNumber = cierreDeVentaNumber;

    public static int GetLastBorradoLineasVentaNumber() => _lastBorradoLineasVentaNumber;
    public static int SetLastBorradoLineasVentaNumber(int borradiLineasVentaNumber) => _lastBorradoLineasVentaNumber = borradiLineasVentaNumber;

    public static int GetLastVentaNumber() => _lastVentaNumber;
    public static int SetLastVentaNumber(int ventaNumber) => _lastVentaNumber = ventaNumber;

    public static int GetLastOperacionTemporalCanceledNumber() => _lastOperacionTemporalCanceledNumber;
    public static int SetLastOperacionTemporalCanceledNumber(int operacionTemporalCanceledNumber) => _lastOperacionTemporalCanceledNumber = operacionTemporalCanceledNumber;

    public static string GetConnectionStringDatabase() => _connectionString;
    public static string GetPuestoName() => _puestoName;
    public static int GetKeyUpCount() => _keyUpCount;

    public static void Run(string[] args)
    {
        _logger.Info("Run perfil Farmatic");


        ApplicationConfig appConfig = ConfigurationManager.GetApplicationConfig();
        ApiConnection apiConnection = ConfigurationManager.GetApiConnection();
       
        // The machine name doubles as the workstation id that Farmatic stores in its
        // Maquina/IdMaquina columns.
        _puestoName = Environment.MachineName;

        if (string.IsNullOrEmpty(_puestoName))
        {
            _logger.Error("No se ha configurado el puesto de trabajo");
            return;
        }

        // For example, "3" gives 3, while an empty value or "abc" falls back to 1; zero or
        // negative numbers are accepted as parsed.
        _keyUpCount = int.TryParse(ConfigurationManager.GetValue("Application:KeyUpCount"), out var kcount) ? kcount : _keyUpCountDefault;

        _ventaRapidaScanner = bool.TryParse(ConfigurationManager.GetValue("Application:VentaRapidaScanner"), out bool ventaRapidaScanner) ? ventaRapidaScanner : false;
        if (_ventaRapidaScanner) _logger.Info("Se ha activado la opción de venta rápida por scanner");

        // TryParse writes false on failure, so a missing or invalid value leaves promotions
        // disabled.
        bool.TryParse(ConfigurationManager.GetValue("Application:PromocionEnabled"), out _isPromocionEnabled);
        _logger.Info($"PromocionEnabled: {_isPromocionEnabled}");
        if (_isPromocionEnabled)
            _promocionUrl = ConfigurationManager.GetValue("API:PopupUrl")?.TrimEnd('/') + "/promocion.html";

        var zalnomexService = new ZalnomexRestService(apiConnection);

        // Server, database, user and password all come from the REST response, and
        // TrustServerCertificate lets the connection open without validating the server
        // certificate chain.
        var conectionLocalDBAccess = zalnomexService.GetConexionCliente();
        /* connection string sql server */
        _connectionString = $"Server={conectionLocalDBAccess.localServer};Database={conectionLocalDBAccess.localBase};User Id={conectionLocalDBAccess.localUser};Password={conectionLocalDBAccess.localPass};TrustServerCertificate=True";

        // These must run after the connection string is assigned; each query rethrows database
        // errors, so a failure here ends Run before any UI is created.
        SetLastCierreDeVentaNumber(GetLastCierreDeVentaNumberInDb());
        SetLastBorradoLineasVentaNumber(GetLastBorradoLineasVentaNumberInDb());
        SetLastVentaNumber(GetLastVentaNumberInDb());
        SetLastOperacionTemporalCanceledNumber(GetLastOperacionTemporalCanceledNumberInDb());

        // ====================================================================
        // Diagnóstico: verificar runtime WebView2.
        // ====================================================================
        // Log informativo al arranque
        // para detectar “runtime no instalado” antes del primer popup.
        try
        {
            // Throws when no runtime is installed; the failure is only logged and startup
            // continues without working popups.
            string? version = Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString();
            _logger.Info("WebView2 Runtime disponible: " + version);
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "WebView2 Runtime NO está instalado. Los popups NO funcionarán.");
        }
        // ====================================================================

        var popupService = IniciarPopupService(apiConnection);

        // The target-typed options take the main window title and its pattern from the application
        // config.
        var farmaticWindowService = new FarmaticWindowService(new()
        {
            WindowMain = appConfig.WindowMain,
            WindowMainPattern = appConfig.WindowMainPattern,
        }, popupService, zalnomexService);
        var windowsManager = new WindowManager(farmaticWindowService);
        windowsManager.StartMonitoring();
        _logger.Info("monitoring started");
        
        // Blocks until the message loop ends, so the monitoring stop below runs only at shutdown.
        RunBandeja(popupService, zalnomexService, ErpName);

        // Keeps the window manager reachable for the whole message loop.
        GC.KeepAlive(windowsManager);
        windowsManager.StopMonitoring();
    }

    /// <summary>
    /// Popup service over the shared browser, initialized on the UI thread's context and handed to
    /// the popup coordinator; every ERP profile starts it the same way.
    /// </summary>
    internal static Zalnomex.VentaSmart.Services.Imp.WebView2PopupService IniciarPopupService(ApiConnection apiConnection)
    {
        // Inicializar BrowserManager en el hilo actual
        BrowserManager.Instance.Initialize();
        _logger.Info("BrowserManager inicializado en hilo STA");

        var popupService = new Zalnomex.VentaSmart.Services.Imp.WebView2PopupService(
            apiConnection.PopupUrl, apiConnection.ApiUrl, apiConnection.Token);

        // Si SynchronizationContext.Current es null, instalar
        // manualmente un WindowsFormsSynchronizationContext antes, para que
        // WebView2 apunte al hilo STA correcto.
        if (System.Threading.SynchronizationContext.Current == null)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new System.Windows.Forms.WindowsFormsSynchronizationContext());
            _logger.Info("WindowsFormsSynchronizationContext instalado manualmente (pre Application.Run)");
        }
        // Current is non-null here, either the existing context or the one just installed.
        popupService.Initialize(System.Threading.SynchronizationContext.Current);

        // Inicializar coordinador de popups para evitar pantallas en negro
        PopupCoordinator.Inicializar(popupService);

        return popupService;
    }

    /// <summary>
    /// Tray icon with "Salir", the instance notification for the ERP and the WinForms message
    /// loop, until "Salir" ends it.
    /// </summary>
    internal static void RunBandeja(Services.IPopupService popupService, ZalnomexRestService zalnomexService, string erpName)
    {
        var notifyIcon = new NotifyIcon();

        notifyIcon.ContextMenuStrip = GetMenuContextual(popupService);
        // The icon file is loaded from the application folder; if it is missing, the exception is
        // thrown before the message loop starts.
        notifyIcon.Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "icono-asistente-fondo.ico"));
        notifyIcon.Visible = true;

        // Runs in the background so the REST call cannot delay the message loop; any failure is
        // logged as a warning and otherwise ignored.
        _ = Task.Run(() =>
        {
            try
            {
                var appInstanceInfo = ApplicationInstanceInfo.GetForERP(erpName);
                zalnomexService.NotifiyCurrentApplication(appInstanceInfo);
            }
            catch (Exception ex)
            {
                _logger.Warn<Exception>("no se pudo notificar el incio de ejecución de la app: {ex}", ex);
            }
        });

        _logger.Info("Iniciando Application.Run() - bucle de mensajes WinForms");
        // With no main form, the loop runs until ExitThread is called from the "Salir" menu item.
        System.Windows.Forms.Application.Run();
        _logger.Warn("Application.Run() ha terminado - el bucle de mensajes WinForms se cerró");

        // Removes the tray icon once the loop has ended.
        notifyIcon.Dispose();
    }

    private static ContextMenuStrip GetMenuContextual(Services.IPopupService popupService)
    {
        var contextMenu = new ContextMenuStrip();

        // The label includes the product name and version, and the handler is the only shown way
        // out of the message loop.
        contextMenu.Items.Add("Salir " + ApplicationVersion.GetProductNameAndVersion(), null, (sender, @event) =>
        {
            // Cerrar WebView2 ordenadamente
            popupService.DisposePopup();
            // Cerrar hook por el "dispatcher" propio de LectorBarras (Thread + ApplicationContext propio)
            Zalnomex.VentaSmart.Apps.LectorBarras.ShutdownLectorBarras();
            // Ends Application.Run on this thread, which returns control to RunBandeja and then to
            // Run.
            System.Windows.Forms.Application.ExitThread();
        });

        return contextMenu;
    }

    /// <summary>
    /// Returns the newest Accesos Id logged on this workstation for "Cierre Operación Ventas", or 0
    /// if there is none. NOLOCK reads without taking shared locks, so the query does not wait on
    /// open sales transactions.
    /// </summary>
    private static int GetLastCierreDeVentaNumberInDb()
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                // Asignamos el comando al bloque autocalculable para liberarlo al salir de su ámbito. Comando en cada consulta
                using (var command = new SqlCommand(@"
                SELECT TOP(1) Id FROM Accesos WITH (NOLOCK)
                WHERE IdMaquina = @puesto AND IdItem = @operacion
                ORDER BY Id DESC", connection))
                {
                    command.Parameters.AddWithValue("@puesto", GetPuestoName());
                    command.Parameters.AddWithValue("@operacion", "Cierre Operación Ventas");
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            // Converts through the text form, for example a value of 1234 becomes
                            // "1234" and then 1234.
                            int id = Convert.ToInt32(reader["Id"].ToString());
                            _logger.Info($"init: DB última opreación Cierre de ventas Id: {id}");
                            return id;
                        }
                        return 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Same query as the closing lookup, but it filters Accesos by the "Borrado de líneas en
    /// ventas" entry.
    /// </summary>
    private static int GetLastBorradoLineasVentaNumberInDb()
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                // Asignamos el comando al bloque autocalculable para liberarlo al salir de su ámbito. Comando en cada consulta
                using (var command = new SqlCommand(@"
                SELECT TOP(1) Id FROM Accesos WITH (NOLOCK)
                WHERE IdMaquina = @puesto AND IdItem = @operacion
                ORDER BY Id DESC", connection))
                {
                    command.Parameters.AddWithValue("@puesto", GetPuestoName());
                    command.Parameters.AddWithValue("@operacion", "Borrado de líneas en ventas");
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["Id"].ToString());
                            _logger.Info($"init: DB última opreación Borrado de líneas en ventas Id: {id}");
                            return id;
                        }
                        return 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Returns the IdVenta of this workstation's latest sale. Rows are ordered by IdContador first
    /// and IdVenta second, so the result is the highest IdVenta within the highest counter, not the
    /// highest IdVenta overall.
    /// </summary>
    private static int GetLastVentaNumberInDb()
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(@"
                    SELECT TOP(1) IdVenta FROM Venta WITH (NOLOCK)
                    WHERE Maquina = @puesto
                    ORDER BY IdContador DESC, IdVenta DESC", connection))
                {
                    command.Parameters.AddWithValue("@puesto", GetPuestoName());
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["IdVenta"].ToString());                  
                            _logger.Info($"init: DB última venta Id: {id}");
                            return id;
                        }
                        return 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Returns the newest Temporales Id for this workstation with IdMotivo 3, or 0 if there is
    /// none; unlike the other lookups it is internal.
    /// </summary>
    internal static int GetLastOperacionTemporalCanceledNumberInDb()
    {
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                using (var command = new SqlCommand(@"
                SELECT TOP(1) Id FROM Temporales WITH (NOLOCK)
                WHERE Maquina = @puesto AND IdMotivo = 3
                ORDER BY Id DESC", connection))
                {
                    command.Parameters.AddWithValue("@puesto", GetPuestoName());
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["Id"].ToString());
                            _logger.Info($"init: DB última opreación de cancelación concretada en ventas Id: {id}");
                            return id;
                        }
                        return 0;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }
}
