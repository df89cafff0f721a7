using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;

namespace Zalnomex.VentaSmart
{
    internal static class AssemblyFile
    {
        private static Mutex? executionFileMutex;
        private static Mutex? applicationMutex;

        public static string GetAssemblyName()
        {
            return Path.GetFileName(Assembly.GetExecutingAssembly().Location);
        }

        public static string? GetExecutionFileName()
        {
            return Assembly.GetEntryAssembly()?.Location;
        }

        public static string GetProductVersion()
        {
            return FileVersionInfo.GetVersionInfo(GetExecutionFileName()).ProductVersion;
        }


        /// <summary>
        /// The mutex is kept in a static field, so it is held until this process exits.
        /// </summary>
        public static bool ExecutionFileAleradyRunning()
        {

            var exeName = Path.GetFileName(GetExecutionFileName());
            executionFileMutex = new Mutex(true, $"Global\\ZALNOMEX_SOFTWARE_{exeName}", out bool createdNew);
            return !createdNew;
        }
        /// <summary>
        /// Same check as above, but keyed on the assembly file name rather than the process file
        /// name.
        /// </summary>
        public static bool ApplicationAlreadyRunning()
        {
            var exeName = GetAssemblyName();
            applicationMutex = new Mutex(true, $"Global\\ZALNOMEX_SOFTWARE_{exeName}", out bool createdNew);
            return !createdNew;
        }

        /// <summary>
        /// Counts processes with this executable's name, including the current one, so more than
        /// one means another copy is running.
        /// </summary>
        public static bool ProcessNameAleradyRunning()
        {
            var processName = GetExecutionFileName();
            var appProcesses = Process.GetProcessesByProgramName(Path.GetFileNameWithoutExtension(processName));
            return appProcesses.Length > 1;
        }
    }
}
