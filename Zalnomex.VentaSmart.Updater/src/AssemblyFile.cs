/*
 * Reads the running assembly's file name, location and product version, and counts running
 * processes named after the executable. GetProductVersion returns null when the entry assembly has
 * no location.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace Zalnomex.VentaSmart.Updater;

internal static class AssemblyFile
{
    public static string GetAssemblyName()
    {
        return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
    }

    public static string? GetExecutionFileName()
    {
        return Assembly.GetEntryAssembly()?.Location;
    }

    public static string? GetProductVersion()
    {
        string? executionFilePath = GetExecutionFileName();
        if (string.IsNullOrEmpty(executionFilePath)) return null;
        return FileVersionInfo.GetVersionInfo(executionFilePath).ProductVersion;
    }

    public static bool ProcessNameAleradyRunning()
    {
        Process[] processes = Process.GetProcessesByProgramName(Path.GetFileNameWithoutExtension(GetExecutionFileName()));
        // The current process counts itself, so two or more matches mean another copy is running.
        return processes.Length > 1;
    }
}
