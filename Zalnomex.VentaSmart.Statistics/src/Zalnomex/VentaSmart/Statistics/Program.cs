/*
 * Starts one copy of the service, loads the NLog settings and reads the ERP name from
 * configuration. It then asks the API for that ERP's database connection and hands a connection
 * string to the matching ERP analyzer. Last, it watches ventas/closed for VID*.txt files and sends
 * each Created, Changed or Renamed event to Analyzer. The main thread then sleeps so the watcher
 * keeps raising events, and any setup failure is logged before logging shuts down.
 */
using NLog;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;

namespace Zalnomex.VentaSmart.Statistics;

/// <summary>
/// Watches ventas/closed for the popup logs of closed sales, checks each against the ERP database
/// and posts the result to the API.
/// </summary>
internal class Program
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private static void Main(string[] args)
    {
        // Only one copy may run; a second one exits before logging is configured.
        if (AssemblyFile.ProcessNameAleradyRunning())
        {
            Environment.Exit(0);
        }

        NLogLoadConfiguration();

        try
        {
            var exeName = Path.GetFileName(AssemblyFile.GetExecutionFileName());
            var version = AssemblyFile.GetProductVersion();
            _logger.Info($"### {exeName} v{version} ###");
            _logger.Info("Application:ERP=" + GetErpName());

            var zalnomexService = new ZalnomexRestService(ConfigurationManager.GetApiConnection());

            // La conexión a la base de datos del ERP se obtiene de la API, como en la aplicación principal.
            switch (GetErpName())
            {
                case "farmatic":
                    var conexionFarmatic = zalnomexService.GetConexionCliente()!;
                    AnalyzerFarmatic.SetConnectionString($"Server={conexionFarmatic.localServer};Database={conexionFarmatic.localBase};User Id={conexionFarmatic.localUser};Password={conexionFarmatic.localPass};TrustServerCertificate=True");
                    break;
                case "nixfarma":
                    var conexionNixfarma = zalnomexService.GetConexionCliente()!;
                    // When the TNS lookup gives no direct data source, the server value from the
                    // API is used as the Data Source unchanged.
                    var dataSource = OracleTnsAnalyzer.GetDirectDataSourceFromTns(conexionNixfarma.localServer) ?? conexionNixfarma.localServer;
                    AnalyzerNixfarma.SetConnectionString($"User Id={conexionNixfarma.localUser};Password={conexionNixfarma.localPass};Data Source={dataSource}");
                    break;
                case "unycop":
                    var conexionUnycop = zalnomexService.GetConexionClienteUnycopWin()!;
                    // Ventas.accdb is read from the API's pathFicheros folder and opened
                    // read-only.
                    AnalyzerUnycop.SetConnectionStringVentas($"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={Path.Combine(conexionUnycop.pathFicheros, "Ventas.accdb")};Jet OLEDB:Database Password={conexionUnycop.password};Mode=Read;");
                    break;
                default:
                    // A missing or unknown ERP value ends here. The catch block logs it and the
                    // program ends without watching anything.
                    throw new Exception("No se ha encontrado el ERP en la configuración");
            }

            const string directoryPath = "ventas/closed";
            // FileSystemWatcher throws for a directory that does not exist, so the directory is
            // created first.
            Directory.CreateDirectory(directoryPath);
            // This must run before events are enabled, because Analyzer builds the renamed file
            // path from it.
            Analyzer.SetDirectoryPath(directoryPath);

            using var watcher = new FileSystemWatcher(directoryPath, "VID*.txt");
            watcher.Created += Analyzer.OnFileCreatedOrChanged;
            watcher.Changed += Analyzer.OnFileCreatedOrChanged;
            watcher.Renamed += Analyzer.OnFileRenamed;
            // Handlers are attached before this line, so no event is raised without them.
            watcher.EnableRaisingEvents = true;
            _logger.Info($"Esperando ventas cerradas en {directoryPath}");

            // Watcher events run on other threads, so this only keeps the process alive.
            Thread.Sleep(Timeout.Infinite);
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
        }
        finally
        {
            _logger.Info("statistics finalizó su ejecución.");
            LogManager.Shutdown();
        }
    }

    /// <summary>
    /// A missing key gives null, which matches no case in Main.
    /// </summary>
    internal static string? GetErpName() => ConfigurationManager.GetValue("Application:ERP");

    private static void NLogLoadConfiguration()
    {
        // The file name is relative to the current directory. When it is absent, NLog keeps its
        // default configuration.
        var nlogFile = Path.GetFileName(AssemblyFile.GetExecutionFileName()) + ".nlog";
        if (File.Exists(nlogFile))
        {
            LogManager.Setup().LoadConfigurationFromFile(nlogFile, optional: true);
        }
    }
}
