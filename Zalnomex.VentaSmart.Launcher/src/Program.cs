using Microsoft.Extensions.Configuration;
using NLog;
using System.Diagnostics;

namespace Zalnomex.VentaSmart.Launcher
{
    internal class Program
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private static void Main(string[] args)
        {
            // Exits before logging is configured, so a second start leaves no log entry.
            if (AssemblyFile.ProcessNameAleradyRunning())
            {
                Environment.Exit(0);
            }

            NLogLoadConfiguration();

            try
            {
                var launcherName = Path.GetFileName(AssemblyFile.GetExecutionFileName());
                var launcherVersion = AssemblyFile.GetProductVersion();

                _logger.Info($"### {launcherName} v{launcherVersion} ###");
                var configuration = LoadConfiguration();

                _logger.Info("Launch:MainApplication=" + configuration["Launch:MainApplication"]);
                var mainAppPath = configuration["Launch:MainApplication"] ?? throw new Exception("main application is not configurated.");
                // The main application is started on its own thread so that the companions below
                // are started without waiting on it.
                var mainAppThread = new Thread(() => { ApplicationProcessStart(mainAppPath); });
                mainAppThread.Start();

                _logger.Info("Launch:UpdateApplication=" + configuration["Launch:UpdateApplication"]);
                var updateAppPath = configuration["Launch:UpdateApplication"];
                if (!string.IsNullOrWhiteSpace(updateAppPath))
                {
                    // Companions are started without a window; a failed start is only logged, and
                    // the next one is still tried.
                    ApplicationProcessStart(updateAppPath, true);
                }

                _logger.Info("Launch:StatisticsApplication=" + configuration["Launch:StatisticsApplication"]);
                var statsAppPath = configuration["Launch:StatisticsApplication"];
                if (!string.IsNullOrWhiteSpace(statsAppPath))
                {
                    ApplicationProcessStart(statsAppPath, true);
                }

                _logger.Info("Launch:ObserverApplication=" + configuration["Launch:ObserverApplication"]);
                var observerAppPath = configuration["Launch:ObserverApplication"];
                if (!string.IsNullOrWhiteSpace(observerAppPath))
                {
                    ApplicationProcessStart(observerAppPath, true);
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex.ToString());
                // Rethrown after logging so the failure still ends the process with an error; the
                // finally block runs first.
                throw;
            }
            finally
            {
                // Gives the main-application thread and the log a moment before logging shuts
                // down.
                Thread.Sleep(1000);
                _logger.Info("launcher finalizó su ejecución.");
                LogManager.Shutdown();
            }
        }

        private static void NLogLoadConfiguration()
        {
            var logFile = Path.GetFileName(AssemblyFile.GetExecutionFileName()) + ".nlog";
            // Relative path, so it is resolved against the working directory, not the executable's
            // folder; without the file, default NLog settings apply.
            if (File.Exists(logFile))
            {
                LogManager.Setup().LoadConfigurationFromFile(logFile, optional: true);
            }
        }

        private static void ApplicationProcessStart(string filePath, bool createNoWindow = false, bool useShellExecute = false)
        {
            var pathName = Path.GetDirectoryName(filePath);
            // A bare file name such as "app.exe" has no directory part, so the launcher's own
            // folder is used as both location and working directory.
            if (string.IsNullOrEmpty(pathName))
            {
                pathName = GetApplicationCurrentDirectory();
            }
            var fileName = Path.Combine(pathName, Path.GetFileName(filePath));

            try
            {
                Process.Start(new ProcessStartInfo { FileName = fileName, WorkingDirectory = pathName, CreateNoWindow = createNoWindow, UseShellExecute = useShellExecute });

                _logger.Info($"{fileName} iniciado");

            }
            catch (Exception e)
            {
                _logger.Warn($"Error: {fileName} no se pudo iniciar. " + e.Message);
            }
        }

        private static string GetApplicationCurrentDirectory()
        {
            var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
            return entryAssembly != null ?
                Path.GetDirectoryName(entryAssembly.Location) :
                Directory.GetCurrentDirectory();
        }

        /// <summary>
        /// config.ini is required and read relative to the base path; a missing file throws and is
        /// logged here.
        /// </summary>
        private static IConfiguration LoadConfiguration()
        {
            try
            {
                return new ConfigurationBuilder()
                    .AddIniFile("config.ini")
                    .Build();
            }
            catch (Exception ex)
            {
                // For argument errors only the message is logged; other errors are logged with
                // their stack trace.
                var message = (ex as ArgumentException)?.Message ?? ex.ToString();
                _logger.Error("ERROR: " + message);
                throw;
            }
        }

    }
}
