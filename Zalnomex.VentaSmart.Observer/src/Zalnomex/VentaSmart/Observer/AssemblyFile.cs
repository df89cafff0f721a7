using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Zalnomex.VentaSmart.Observer;

internal static class AssemblyFile
{
    public static string GetAssemblyName()
    {
        // Get the name of the assembly file without any directory information.
        return System.IO.Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    }

    public static string GetExecutionFileName()
    {
        // The entry assembly may be null, in which case null is returned.
        return System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    public static string GetProductVersion()
    {
        return System.Diagnostics.FileVersionInfo.GetVersionInfo(GetExecutionFileName()).ProductVersion;
    }

    public static bool ExecutionFileAleradyRunning()
    {
        string exeFileName = System.IO.Path.GetFileName(GetExecutionFileName());
        // The Global\ prefix makes the name machine-wide across sessions. The mutex is held only
        // while this local is alive, so the check relies on it not being collected.
        var mutex = new System.Threading.Mutex(true, @"Global\ZALNOMEX_SOFTWARE_" + exeFileName, out var createdNew);
        return !createdNew;
    }

    public static bool ApplicationAlreadyRunning()
    {
        string exeFileName = GetAssemblyName();
        // Same rule as above but keyed on the assembly file name, which may differ from the host
        // executable name.
        var mutex = new System.Threading.Mutex(true, @"Global\ZALNOMEX_SOFTWARE_" + exeFileName, out var createdNew);
        return !createdNew;
    }

    public static bool ProcessNameAleradyRunning()
    {
        return System.Diagnostics.Process.GetProcessesByProgramName(System.IO.Path.GetFileNameWithoutExtension(GetExecutionFileName())).Length > 1;
    }
}
