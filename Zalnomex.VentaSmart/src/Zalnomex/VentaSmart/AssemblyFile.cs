/*
 * Detects whether another copy of the program is already running, and reports the assembly paths
 * and file version that the detection needs. The two mutex checks create a session-local named
 * mutex that the caller owns on creation, and they treat an existing mutex as a running instance.
 * The process check counts same-session processes by executable name instead.
 */
using System.Diagnostics;

namespace Zalnomex.VentaSmart;

static class AssemblyFile
{
    /// <summary>
    /// Kept in a static field so the mutex stays referenced, and owned, after the check returns.
    /// </summary>
    static Mutex? _executionFileMutex;
    static Mutex? _applicationMutex;

    public static string GetAssemblyName()
    {
        return Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().Location);
    }

    public static string? GetExecutionFileName()
    {
        return System.Reflection.Assembly.GetEntryAssembly()?.Location;
    }

    public static string? GetProductVersion()
    {
        return FileVersionInfo.GetVersionInfo(GetExecutionFileName()!).ProductVersion;
    }

    public static bool ExecutionFileAleradyRunning()
    {
        var assemblyName = Path.GetFileName(GetExecutionFileName()); // Sin versión

        _executionFileMutex = new Mutex(true, "Local\\ZALNOMEX_SOFTWARE_" + assemblyName,
            out bool createdNew);


        return !createdNew; // Si es true, ya hay una instancia en ejecución                 
    }

    public static bool ApplicationAlreadyRunning()
    {
        var assemblyName = GetAssemblyName(); // Sin versión

        _applicationMutex = new Mutex(true, "Local\\ZALNOMEX_SOFTWARE_" + assemblyName,
            out bool createdNew);

        return !createdNew; // Si es true, ya hay una instancia en ejecución
    } 

    public static bool ProcessNameAleradyRunning()
    {
        // For "app.exe" the name is "app". A count of one is taken to be this process alone, so
        // only a count above one returns true.
        string processName = Path.GetFileNameWithoutExtension(GetExecutionFileName()!);
        var currentProcess = Process.GetCurrentProcess();
        var sessionId = currentProcess.SessionId;
        var count = Process.GetProcessesByProgramName(processName)
            .Count(p => p.SessionId == sessionId);

        return count > 1;
    }
} 
