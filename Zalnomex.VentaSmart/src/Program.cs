/*
 * Starts the process. It loads an external NLog file and exits if another instance is running,
 * then sets up Windows Forms and crash logging. Next it refreshes the INI from the API, restarts
 * the barcode reader, creates the ventas folders, and runs the handler picked by the
 * Application:ERP setting. Exceptions thrown inside the try are logged as fatal, and the finally
 * block flushes NLog when the runner ends.
 */
using NLog;
using Zalnomex.VentaSmart;
using Zalnomex.VentaSmart.Apps;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;

internal class Program
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Windows Forms needs the main thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main(string[] args)
    {
        // Cargar configuración de NLog desde archivo externo
        NLogLoadConfiguration();

        // Ahora verificamos si otra instancia está corriendo
        if (AssemblyFile.ProcessNameAleradyRunning())
        {
            // Logs are flushed before Environment.Exit because that call ends the process without
            // reaching Main's finally block.
            _logger.Warn("EXIT: Ya existe otro proceso Zalnomex.VentaSmart en ejecución. Cerrando esta instancia.");
            LogManager.Shutdown();
            Environment.Exit(0);
        }

        // These Application settings have to be applied before any window is created.
        System.Windows.Forms.Application.SetHighDpiMode(System.Windows.Forms.HighDpiMode.SystemAware);
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);

        // LogManager.Shutdown here and in ProcessExit writes buffered entries before the process
        // ends.
        AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            _logger.Fatal(ex, "CRASH: Excepción no controlada (AppDomain). IsTerminating={isTerminating}", e.IsTerminating);
            LogManager.Shutdown();
        };

        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            _logger.Fatal("PROCESS_EXIT: El proceso está finalizando. ExitCode={exitCode}", Environment.ExitCode);
            LogManager.Shutdown();
        };

        // Raised only because of the CatchException mode set below; after logging, the UI thread
        // keeps running. Flush waits at most 5 seconds.
        System.Windows.Forms.Application.ThreadException += (sender, e) =>
        {
            _logger.Fatal(e.Exception, "CRASH: Excepción no controlada (UI Thread)");
            NLog.LogManager.Flush(TimeSpan.FromSeconds(5));
        };

        // Routes UI-thread exceptions to ThreadException instead of the AppDomain handler; must be
        // set before any window exists.
        System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);

        try
        {
            var exeName = Path.GetFileName(AssemblyFile.GetExecutionFileName());
            var version = AssemblyFile.GetProductVersion();
            _logger.Info($"### {exeName} v{version} ###");

            // Actualizar el archivo INI con los datos de la API
            UpdateConfigurationINI();
            LectorBarras.ShutdownLectorBarras();
            // Iniciar el lector de barras
            LectorBarras.StartLectorBarras();

            // Obtener el ERP desde la configuración
            var erpSetting = ConfigurationManager.GetValue("Application:ERP");

            // Relative paths, so the folders are created under the current working directory.
            EnsureDirectory("ventas");
            EnsureDirectory("ventas/closed");
            EnsureDirectory("ventas/post");
            EnsureDirectory("ventas/post-error");
            EnsureDirectory("ventas/current");
            EnsureDirectory("ventas/canceled");

            // The default arm throws while the switch is evaluated, before any runner starts, and
            // the catch logs it. Matching is case-sensitive: "Nixfarma" falls through to the
            // throw.
            Action runMethod = erpSetting switch
            {
                "nixfarma" => () => Nixfarma.Run(args),
                "unycop" => () => UnycopWin.Run(args),
                "farmatic" => () => Farmatic.Run(args),
                _ => throw new Exception("No se ha encontrado el ERP en la configuración"),
            };

            // Main reaches the finally block only after the chosen runner returns or throws.
            runMethod();
        }
        catch (Exception ex)
        {
            _logger.Fatal(ex, "CRASH: Excepción en Main");
        }
        finally
        {
            _logger.Info("smartventa finalizó la ejecución.");
            LogManager.Shutdown();
        }
    }

    private static void NLogLoadConfiguration()
    {
        // Example: an execution file "C:\apps\Foo.exe" gives "Foo.exe.nlog", looked up in the
        // current working directory because the folder is dropped.
        string configPath = Path.GetFileName(AssemblyFile.GetExecutionFileName()) + ".nlog";
        if (System.IO.File.Exists(configPath))
        {
            // Forzar a NLog a leer ese archivo XML en vez de app.config u otro
            LogManager.Setup()
                      .LoadConfigurationFromFile(configPath, optional: true);
        }
    }

    private static void EnsureDirectory(string path)
    {
        // Si existe un archivo con ese nombre, eliminarlo
        if (File.Exists(path))
        {
            // Deleted first because Directory.CreateDirectory throws when a file already occupies
            // that path.
            _logger.Warn("Existe un archivo donde debería haber un directorio: '" + path + "'. Eliminando archivo...");
            File.Delete(path);
        }

        // Crear el directorio si no existe
        if (!Directory.Exists(path))
        {
            Directory.CreateDirectory(path);
        }
    }

    /// <summary>
    /// Actualiza el archivo INI con los datos obtenidos desde el ZalnomexRestService.
    /// </summary>
    private static void UpdateConfigurationINI()
    {
        try
        {
            // Instanciar el servicio REST de Zalnomex
            var service = new ZalnomexRestService(ConfigurationManager.GetApiConnection());

            // The lower-cased product name identifies this application to the API.
            var app = ApplicationVersion.GetProductName().ToLower();

            // Obtener los datos de configuración inicial de la API
            var initSettings = service.GetInitSettings(app);

            // A null or empty result leaves the INI unchanged.
            if (initSettings is not null && initSettings.Count > 0)
            {
                // Usar ConfigurationUpdater para actualizar el archivo INI
                ConfigurationUpdater.UpdateIniFromSettings(initSettings);

                // Reloaded so the Application:ERP value read later in Main comes from the updated
                // file.
                ConfigurationManager.Reload();

                _logger.Info("Archivo config.ini actualizado con datos desde la API.");
            }
            else
            {
                _logger.Warn("No se recibieron init_settings desde la API. El archivo INI no fue actualizado.");
            }
        }
        catch (Exception ex)
        {
            // Failures are only logged, so startup continues with the existing INI.
            _logger.Error(ex, "No se pudo actualizar el archivo INI con datos de la API.");
        }
    }
}
