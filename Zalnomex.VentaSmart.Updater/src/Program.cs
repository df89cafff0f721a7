/*
 * Runs the updater as a background process with no main window. It sets up NLog, reads the
 * [Update] section of config.ini and passes the URL, installer name and check interval to
 * UpdateService. It then keeps a WinForms message loop running so the service's timers and dialogs
 * have a UI thread. Startup stops early if AssemblyFile.ProcessNameAleradyRunning() reports true
 * or if the URL or installer name is missing. Every path after logging is set up ends by writing a
 * completion line and shutting NLog down.
 */
using Microsoft.Extensions.Configuration;
using NLog;
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Zalnomex.VentaSmart.Updater
{
    internal class Program
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        [STAThread]
        static void Main(string[] args)
        {
            // This runs before logging is configured, so a second instance exits with code 0 and
            // writes nothing.
            if (AssemblyFile.ProcessNameAleradyRunning())
            {
                Environment.Exit(0);
                return;
            }

            // Loaded first so that the version banner and any config.ini error below use the
            // file-based NLog settings when that file exists.
            NLogLoadConfiguration();

            try
            {
                string assemblyName = Path.GetFileName(AssemblyFile.GetExecutionFileName()!);
                string productVersion = AssemblyFile.GetProductVersion()!;
                _logger.Info($"### {assemblyName} v{productVersion} ###");

                IConfiguration configuration = LoadConfiguration();

                // Surrounding double quotes in the INI value are trimmed off. A missing key
                // becomes an empty string, which the check below rejects.
                string updateUrl = configuration["Update:UpdateUrl"]?.Trim('"') ?? string.Empty;
                string installerFilename = configuration["Update:InstallerFilename"]?.Trim('"') ?? string.Empty;
                // A missing or non-numeric value falls back to 20. For example, "abc" gives 20 and
                // "5" gives 5.
                int checkEveryMinutes = int.TryParse(configuration["Update:CheckEveryMinutes"], out var minutes) ? minutes : 20;

                // Returning here still runs the finally block, so the completion line is logged
                // and NLog is flushed.
                if (string.IsNullOrEmpty(updateUrl) || string.IsNullOrEmpty(installerFilename))
                {
                    _logger.Warn("Configuracion [Update] incompleta. UpdateUrl o InstallerFilename vacios. Updater no puede funcionar.");
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // UpdateService captures this context to post its dialog back from pool threads,
                // so a WinForms context is installed explicitly when none exists yet.
                WindowsFormsSynchronizationContext.AutoInstall = true;

                var syncContext = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(syncContext);

                var updateService = new UpdateService(updateUrl, installerFilename, checkEveryMinutes, syncContext);
                updateService.Start();

                _logger.Info("Entrando en bucle de mensajes WinForms...");
                // With no form, Application.Run returns only when Application.ExitThread is
                // called, which UpdateNotificationForm does after launching the installer. Closing
                // the dialog alone leaves the loop running.
                Application.Run();
                // Keeps the service reachable until the message loop returns.
                GC.KeepAlive(updateService);
            }
            catch (Exception ex)
            {
                // Any startup or loop exception is logged as full text and not rethrown, so the
                // process ends normally.
                _logger.Error(ex.ToString());
            }
            finally
            {
                _logger.Info("Updater finalizo su ejecucion.");
                // Flushes and closes the NLog targets, so it must stay last.
                LogManager.Shutdown();
            }
        }

        private static void NLogLoadConfiguration()
        {
            // Path.GetFileName leaves only a bare "<exe name>.nlog", which File.Exists resolves
            // against the current working directory.
            string nlogFile = Path.GetFileName(AssemblyFile.GetExecutionFileName()!) + ".nlog";
            if (File.Exists(nlogFile))
                LogManager.Setup().LoadConfigurationFromFile(nlogFile, optional: true);
        }

        private static IConfiguration LoadConfiguration()
        {
            try
            {
                // A missing config.ini gives an empty configuration, which Main then treats as
                // incomplete. A file that fails to load is logged here and rethrown to Main's
                // handler.
                return new ConfigurationBuilder()
                    .AddIniFile("config.ini", optional: true)
                    .Build();
            }
            catch (Exception ex)
            {
                _logger.Error("Error cargando config.ini: " + ex.Message);
                throw;
            }
        }
    }
}
