/*
 * Keeps one external program running: each OnMonitor call looks up processes by the file's base
 * name and, when none are found, launches the file again on a background thread. The program's
 * directory comes from the path itself or, for a bare file name, from the running executable's
 * directory. A counter shared across calls limits the "Monitoring" log to one line every 60 calls
 * while the program stays up.
 */
using NLog;
using System;
using System.Diagnostics;

namespace Zalnomex.VentaSmart.Observer;

internal class Observer
{
    private static readonly Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly string _filePath;
    private readonly string _processName;
    private int _counter = 0;

    public Observer(string filePath)
    {
        _filePath = filePath;
        // The base name is the process name to look for, e.g. "C:\apps\sync.exe" gives "sync".
        _processName = System.IO.Path.GetFileNameWithoutExtension(_filePath);
    }

    public void OnStart(params string[] args)
    {
        _logger.Info("Init observer de " + _processName);
    }

    public void OnMonitor()
    {
        // The counter is 0 on the first call and after each reset, so the message appears on calls
        // 1, 61, 121 and so on while the process keeps running.
        if (_counter == 0)
        {
            _logger.Info("Monitoring " + _processName);
        }

        ++_counter;

        if (System.Diagnostics.Process.GetProcessesByProgramName(_processName).Length == 0)
        {
            _logger.Info("Se detecto que " + _processName + " se detuvo.");
            StartApplicationGoal();
            // A restart resets the counter, so the next call logs "Monitoring" again.
            _counter = 0;
        }

        if (_counter == 60)
            _counter = 0;
    }

    private void StartApplicationGoal()
    {
        try
        {
            _logger.Info("Iniciando " + _processName);

            // Launching on a separate thread keeps OnMonitor from waiting on Process.Start; this
            // catch sees only thread start failures, while launch failures are logged inside
            // ApplicationProcessStart.
            var thread = new System.Threading.Thread(() =>
            {
                ApplicationProcessStart(_filePath);
            });

            thread.Start();
        }
        catch (Exception e)
        {
            _logger.Error("No se pudo inciar el sincronizador: " + e.Message);
        }
    }

    private static string GetApplicationCurrentDirectory()
    {
        // Get the entry assembly (executable) of the current application
        var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();

        // Check if the entry assembly is not null
        if (entryAssembly == null)
        {
            return System.IO.Directory.GetCurrentDirectory();
        }

        return System.IO.Path.GetDirectoryName(entryAssembly.Location);
    }

    private static void ApplicationProcessStart(string filePath, bool createNoWindow = false, bool useShellExecute = false)
    {
        string applicationCurrentDirectory = System.IO.Path.GetDirectoryName(filePath);

        // A bare name such as "sync.exe" has an empty directory, so it resolves against the entry
        // executable's folder, e.g. "C:\svc\sync.exe".
        if(String.IsNullOrEmpty(applicationCurrentDirectory))
        {
            applicationCurrentDirectory = GetApplicationCurrentDirectory();
        }

        string applicationFileNameWithPath = System.IO.Path.Combine(applicationCurrentDirectory, System.IO.Path.GetFileName(filePath));

        try
        {
            // Start new process
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = applicationFileNameWithPath,
                WorkingDirectory = applicationCurrentDirectory,
                CreateNoWindow = createNoWindow,
                UseShellExecute = useShellExecute
            })?.Dispose();

            _logger.Info(applicationFileNameWithPath + " iniciado");
        }
        catch (Exception e)
        {
            _logger.Warn("Error: " + applicationFileNameWithPath + " no se pudo iniciar. " + e.Message);
        }
    }
}
