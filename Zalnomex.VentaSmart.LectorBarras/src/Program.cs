using NLog;
using Zalnomex.VentaSmart;
using Zalnomex.VentaSmart.LectorBarras;
using System.Windows.Forms;

class Program
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    [STAThread]
    static void Main(string[] args)
    {
        // Only one copy may run: if another process has the same executable name, this one exits
        // before logging is configured or anything is read.
        if (AssemblyFile.ProcessNameAleradyRunning())
        {
            Environment.Exit(0);
        }

        // The logging configuration is loaded before the first log call, so the startup line
        // already goes to the configured targets.
        NLogLoadConfiguration();

        try
        {
            var executableName = Path.GetFileName(AssemblyFile.GetExecutionFileName());
            var version = AssemblyFile.GetProductVersion();
            _logger.Info($"### {executableName} v{version} ###");

            LectorBarras.Init();

            // This loop has no main form; it keeps the process alive until Application.Exit is
            // called.
            Application.Run();
        }
        catch (Exception exception)
        {
            _logger.Fatal(exception);
        }
        finally
        {
            _logger.Info("smartventa.lectorbarras finalaizó la ejecución.");
            // Flushes buffered log targets so the closing line and any fatal error are written.
            LogManager.Shutdown();
        }
    }

    private static void NLogLoadConfiguration()
    {
        var nlogFilename = Path.GetFileName(AssemblyFile.GetExecutionFileName())! + ".nlog";

        // The file is looked up relative to the working directory; if it is missing, NLog keeps
        // its default configuration.
        if (File.Exists(nlogFilename))
        {
            LogManager.Setup().LoadConfigurationFromFile(nlogFilename);
        }
    }
}
