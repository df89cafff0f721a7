/*
 * Builds a fresh temp folder holding copies of the test output's binaries, optionally renamed,
 * plus an NLog config that sends every logger at Debug and above to logs/program.log. Tests then
 * write config.ini and shell scripts into it, start processes there (the program itself under
 * mono), and read the log and marker.txt back. Every process started through Start is tracked so
 * Dispose can kill those still running before deleting the folder. WaitFor is the polling helper
 * the other test classes share.
 */
using System.Diagnostics;

/// <summary>
/// Runs one of the programs as a user does: its files copied into a folder of its own, with
/// config.ini and its .nlog beside it, started with mono in that folder.
/// </summary>
internal sealed class ProgramRun : IDisposable
{
    /// <summary>
    /// Holds only processes started through Start. The chmod run in WriteScript is waited on
    /// instead.
    /// </summary>
    private readonly List<Process> _processes = new();

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "zvs-" + Guid.NewGuid().ToString("N"));

    public string ExeName { get; }

    public ProgramRun(string exeName, string? copyAs = null)
    {
        // copyAs renames the program: every copied file name containing exeName has it replaced,
        // so a file such as its .exe.config follows the new name.
        ExeName = copyAs ?? exeName;
        Directory.CreateDirectory(Folder);
        foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
        {
            var name = Path.GetFileName(file);
            // Only these extensions are copied. Other build outputs, such as .pdb or .json files,
            // stay behind.
            if (name.EndsWith(".dll") || name.EndsWith(".exe") || name.EndsWith(".config") || name.EndsWith(".so") || name.EndsWith(".ico"))
            {
                File.Copy(file, Path.Combine(Folder, name.Replace(exeName, ExeName)));
            }
        }
        // keepFileOpen=false makes NLog close the file after each write, so tests can read Log
        // while the program is running.
        File.WriteAllText(Path.Combine(Folder, ExeName + ".nlog"),
            "<nlog xmlns=\"http://www.nlog-project.org/schemas/NLog.xsd\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
            "<targets><target xsi:type=\"File\" name=\"f\" fileName=\"logs/program.log\" keepFileOpen=\"false\" /></targets>" +
            "<rules><logger name=\"*\" minlevel=\"Debug\" writeTo=\"f\" /></rules></nlog>");
    }

    public string PathOf(string name) => Path.Combine(Folder, name);

    public void WriteConfig(string ini) => File.WriteAllText(PathOf("config.ini"), ini);

    /// <summary>A shell script that appends its name and arguments to marker.txt, then waits.</summary>
    public string WriteScript(string name, int seconds = 0)
    {
        var path = PathOf(name);
        // The script appends its own base name and arguments to marker.txt in this folder, then
        // sleeps. With 0 seconds it exits right after writing.
        File.WriteAllText(path, $"#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"{PathOf("marker.txt")}\"\nsleep {seconds}\n");
        // Waits for chmod, so the script is executable before the caller runs the returned path.
        Process.Start("chmod", $"+x \"{path}\"")!.WaitForExit();
        return path;
    }

    public Process Start(string fileName, string arguments = "", bool redirectInput = false, string? workingDirectory = null)
    {
        // UseShellExecute must be false for standard input to be redirected.
        var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            WorkingDirectory = workingDirectory ?? Folder,
            UseShellExecute = false,
            RedirectStandardInput = redirectInput,
        })!;
        _processes.Add(process);
        return process;
    }

    /// <summary>
    /// The executable path is quoted. The arguments are appended as given, so callers quote their
    /// own.
    /// </summary>
    public Process StartProgram(string arguments = "", bool redirectInput = false, string? workingDirectory = null) =>
        Start("mono", $"\"{PathOf(ExeName)}\" {arguments}", redirectInput, workingDirectory);

    /// <summary>
    /// Empty until the program has logged its first line.
    /// </summary>
    public string Log => File.Exists(PathOf("logs/program.log")) ? File.ReadAllText(PathOf("logs/program.log")) : "";

    public string Marker => File.Exists(PathOf("marker.txt")) ? File.ReadAllText(PathOf("marker.txt")) : "";

    /// <summary>Waits up to the given seconds for the condition.</summary>
    public static bool WaitFor(Func<bool> condition, int seconds = 20)
    {
        // The condition is checked before each timeout test, so a condition that is already true
        // returns at once. With the default 20 seconds that means about 100 checks, 200 ms apart.
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            Thread.Sleep(200);
        }
        return true;
    }

    public void Dispose()
    {
        foreach (var process in _processes)
        {
            // A process that can no longer be queried throws InvalidOperationException. It is
            // skipped so the rest are still killed and the folder deleted.
            try { if (!process.HasExited) process.Kill(); } catch (InvalidOperationException) { }
        }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
