/// <summary>
/// Runs the launcher executable against a [Launch] section written for each test and judges it by
/// its exit code, its log and the marker lines that the started scripts leave. With a main, a
/// statistics and an observer program set and the update entry empty, the launcher exits with 0 and
/// each script runs. The test waits for more than three marker pieces, meaning three newline-ended
/// lines, because the scripts may finish after the launcher exits. It then compares the names
/// sorted, since their order is not fixed. Without MainApplication the launcher fails, logs why and
/// starts nothing.
/// </summary>
public class LauncherTests
{
    private const string Exe = "Zalnomex.VentaSmart.Launcher.exe";

    [Fact]
    public void StartsEachConfiguredProgramAndSkipsEmptyEntries()
    {
        using var run = new ProgramRun(Exe);
        run.WriteScript("main.sh");
        run.WriteScript("stats.sh");
        run.WriteConfig("[Launch]\nMainApplication=main.sh\nUpdateApplication=\nStatisticsApplication=stats.sh\nObserverApplication=" + run.WriteScript("observer.sh") + "\n");

        var launcher = run.StartProgram();
        Assert.True(launcher.WaitForExit(30000));

        Assert.Equal(0, launcher.ExitCode);
        Assert.True(ProgramRun.WaitFor(() => run.Marker.Split('\n').Length > 3));
        Assert.Equal(new[] { "main.sh", "observer.sh", "stats.sh" }, run.Marker.Split('\n').Select(l => l.Trim()).Where(l => l != "").OrderBy(l => l));
        Assert.Contains("launcher finalizó su ejecución.", run.Log);
    }

    [Fact]
    public void FailsWithoutMainApplication()
    {
        using var run = new ProgramRun(Exe);
        run.WriteConfig("[Launch]\nObserverApplication=" + run.WriteScript("observer.sh") + "\n");

        var launcher = run.StartProgram();
        Assert.True(launcher.WaitForExit(30000));

        Assert.NotEqual(0, launcher.ExitCode);
        Assert.Contains("main application is not configurated.", run.Log);
        Assert.Equal("", run.Marker);
    }
}
