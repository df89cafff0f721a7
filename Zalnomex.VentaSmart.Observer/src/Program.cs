using System;

internal class Program
{
    private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

    private static void Main(string[] args)
    {
        // Counts processes sharing this executable's base name; more than one means another copy
        // is already running, so this one exits before logging is configured.
        if (Zalnomex.VentaSmart.Observer.AssemblyFile.ProcessNameAleradyRunning())
        {
            // Exit
            Environment.Exit(0);
        }
        // Runs before any logging below so the optional file settings apply to every message.
        NLogLoadConfiguration();
        try
        {
            string filename = System.IO.Path.GetFileName(Zalnomex.VentaSmart.Observer.AssemblyFile.GetExecutionFileName());
            string productVersion = Zalnomex.VentaSmart.Observer.AssemblyFile.GetProductVersion();
            _logger.Info($"### {filename} v{productVersion} ###");

            var configuration = LoadConfiguration();

            var MainApplication = GetMainApplicationOrDefault(configuration);

            var IntervalTimeSeconds = GetIntervalTimeSecondsOrDefault(configuration);

            Zalnomex.VentaSmart.Observer.Observer observer = new Zalnomex.VentaSmart.Observer.Observer(MainApplication);

            observer.OnStart();

            while (true)
            {
                // Interval is in seconds; 300 gives a 300000 ms sleep. The multiply is plain int
                // arithmetic, so values above about 2147483 seconds overflow.
                System.Threading.Thread.Sleep(IntervalTimeSeconds * 1000);
                // The first check happens only after one full interval, not at startup.
                observer.OnMonitor();
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex.ToString());
            // Rethrown after logging so the process still ends with the error; the finally block
            // runs first and flushes the log.
            throw;
        }
        finally
        {
            _logger.Info("observer finalizó su ejecución.");
            // Ensure to flush and stop internal timers/threads before application-exit (Avoid segmentation fault on Linux)
            NLog.LogManager.Shutdown();
        }
    }

    private static void NLogLoadConfiguration()
    {
        // get executable filename with the .nlog extension appended
        string exeFileName = System.IO.Path.GetFileName(Zalnomex.VentaSmart.Observer.AssemblyFile.GetExecutionFileName()) + ".nlog";

        // The file is looked up relative to the current working directory, not the executable's
        // folder.
        if (System.IO.File.Exists(exeFileName))
        {
            // load NLog configuration from file
            NLog.LogManager.Setup().LoadConfigurationFromFile(exeFileName, optional: true);
        }
    }

    private static int GetIntervalTimeSecondsOrDefault(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        // Missing or non-numeric values fall back to 300 seconds; zero or negative values parse
        // and are used as they are.
        var IntervalTimeSeconds = int.TryParse(configuration["Observer:IntervalTimeSeconds"], out var IntervalTimeSecondsValue) ? IntervalTimeSecondsValue : 300;

        _logger.Info($"Observer:IntervalTimeSeconds={IntervalTimeSeconds}");

        return IntervalTimeSeconds;
    }

    private static string GetMainApplicationOrDefault(
        Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        var MainApplication = configuration["Observer:MainApplication"];

        if (string.IsNullOrWhiteSpace(MainApplication))
        {
            // getting observer name without directory
            string exeObserverName = System.IO.Path.GetFileName(Zalnomex.VentaSmart.Observer.AssemblyFile.GetExecutionFileName());

            // Without a configured target, the name can only be derived from an executable named
            // like "X.Observer.exe"; any other name ends the process with code 1.
            if (!exeObserverName.EndsWith(".Observer.exe", StringComparison.OrdinalIgnoreCase))
            {
                _logger.Fatal("no se estableció la app que debe monitorease");
                Environment.Exit(1);
            }

            // Example: "Shop.Observer.exe" becomes "Shop.exe", a bare file name resolved later
            // against the observer's own folder.
            MainApplication = exeObserverName.Replace(".Observer.exe", ".exe", StringComparison.OrdinalIgnoreCase);
        }

        _logger.Info($"Observer:MainApplication=" + MainApplication);

        return MainApplication;
    }

    private static Microsoft.Extensions.Configuration.IConfiguration LoadConfiguration()
    {
        try
        {
            // Crear un builder de configuración
            var builder = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
                // Agrega el archivo .ini al sistema de configuración
                .AddIniFile("config.ini", optional: true);

            // Construcción del objeto de configuración
            return builder.Build();
        }
        catch (Exception e)
        {
            // ArgumentException messages are logged alone; other errors are logged with their full
            // stack trace.
            var error = e is ArgumentException ex_arg ? ex_arg.Message : e.ToString();
            _logger.Error($"ERROR: " + error);
            throw;
        }
    }
}
