/*
 * Launches and shuts down a separate barcode-reader executable that sits next to the running
 * application. Starting runs on a new thread and only logs failures. Stopping kills every process
 * found under the executable's name without its extension, logs each success or failure, and moves
 * on to the next.
 */
using NLog;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Zalnomex.VentaSmart.Apps;

public static class LectorBarras
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private const string LectorBarrasExeName = "Zalnomex.VentaSmart.LectorBarras.exe";

    /// <summary>
    /// The process start runs on its own thread, so the caller returns before the launch result is
    /// known.
    /// </summary>
    public static void StartLectorBarras()
    {
        Thread startLectorBarraThread = new(() =>
        {
            ApplicationProcessStart(filePath: LectorBarrasExeName,
                createNoWindow: false,
                useShellExecute: false);
        });
        startLectorBarraThread.Start();
    }
    public static void ShutdownLectorBarras()
    {
        var processes = Process.GetProcessesByProgramName(Path.GetFileNameWithoutExtension(LectorBarrasExeName));
        foreach (var process in processes)
        {
            try
            {
                process.Kill();
                _logger.Info($"{process.ProcessName} finalizado.");
            }
            catch (Exception ex)
            {
                _logger.Error($"No se pudo terminar {process.ProcessName}: {ex.Message}");
            }
        }
    }

    #region aux method
    /// <summary>
    /// A bare file name has no directory part, so it is resolved against the application directory;
    /// for example, the reader's name becomes that folder plus the name. The working directory is
    /// set to the same folder. Start errors are logged as warnings and not rethrown.
    /// </summary>
    private static void ApplicationProcessStart(string filePath, bool createNoWindow = false, bool useShellExecute = false)
    {
        var workingDirectory = Path.GetDirectoryName(filePath);
        if (string.IsNullOrEmpty(workingDirectory))
        {
            workingDirectory = GetApplicationCurrentDirectory();
        }

        var fullPath = Path.Combine(workingDirectory, Path.GetFileName(filePath));
        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = fullPath,
                WorkingDirectory = workingDirectory,
                CreateNoWindow = createNoWindow,
                UseShellExecute = useShellExecute
            };
            Process.Start(processStartInfo);
            _logger.Info($"{fullPath} iniciado");
        }
        catch (Exception ex)
        {
            _logger.Warn($"Error: {fullPath} no se pudo iniciar. {ex.Message}");
        }
    }

    private static string GetApplicationCurrentDirectory()
    {
        // The entry assembly can be null; the current directory is used then.
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
        if (entryAssembly is null)
        {
            return Directory.GetCurrentDirectory();
        }
        return Path.GetDirectoryName(entryAssembly.Location);
    }
    #endregion
}
