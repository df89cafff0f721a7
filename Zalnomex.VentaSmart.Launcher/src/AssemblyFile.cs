using System.Diagnostics;
using System.Reflection;

namespace Zalnomex.VentaSmart.Launcher
{
    /// <summary>
    /// Helpers for finding this executable and checking whether another instance is already
    /// running.
    /// </summary>
    internal static class AssemblyFile
    {
        private static Mutex executionFileMutex;
        private static Mutex applicationMutex;

        public static string GetAssemblyName()
        {
            return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        }

        public static string GetExecutionFileName()
        {
            return Assembly.GetEntryAssembly()?.Location;
        }

        public static string GetProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(GetExecutionFileName()).ProductVersion;
        }

        public static Boolean ExecutionFileAleradyRunning()
        {
            var assemblyFile = Path.GetFileName(GetExecutionFileName());
            bool mutexCreated;
            // The mutex is kept in a static field and not released, so it is held until this process
            // exits; the name is per executable file and machine-wide through the Global prefix.
            executionFileMutex = new Mutex(true, @"Global\ZALNOMEX_SOFTWARE_" + assemblyFile, out mutexCreated);
            return !mutexCreated;
        }

        public static Boolean ApplicationAlreadyRunning()
        {
            var assemblyName = GetAssemblyName();
            bool mutexCreated;
            // Same check as above, but keyed on the assembly file name, which can differ from the
            // executable's name.
            applicationMutex = new Mutex(true, @"Global\ZALNOMEX_SOFTWARE_" + assemblyName, out mutexCreated);
            return !mutexCreated;
        }

        public static Boolean ProcessNameAleradyRunning()
        {
            var currentAppName = Path.GetFileNameWithoutExtension(GetExecutionFileName());
            var processList = Process.GetProcessesByProgramName(currentAppName);
            // The current process is always in the list, so more than one match means another copy
            // is running.
            return processList.Length > 1;
        }

    }
}
