/// <summary>
/// Runs copies of the observer executable and reads their logs to see whether they start the
/// watched program or leave it alone. Without MainApplication, an observer named name.Observer.exe
/// takes name.exe as its target and starts it when it is not running, which the marker file shows.
/// A running native program, copied from /bin/sleep so that its process carries its own name, must
/// not be reported as stopped. A running managed program is also left alone: a second observer copy
/// serves as that program, and under Mono it is listed under the runtime's name, so only its
/// command line identifies it. With a one-second interval, the 2.5-second waits give at least two
/// checks.
/// </summary>
public class ObserverTests
{
    private const string Exe = "Zalnomex.VentaSmart.Observer.exe";

    [Fact]
    public void DerivesTargetFromOwnNameAndStartsItWhenNotRunning()
    {
        var name = "Zvs" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var run = new ProgramRun(Exe, name + ".Observer.exe");
        run.WriteScript(name + ".exe", 30);
        run.WriteConfig("[Observer]\nIntervalTimeSeconds=1\n");

        run.StartProgram();

        Assert.True(ProgramRun.WaitFor(() => run.Marker.Contains(name + ".exe")), run.Log);
        Assert.Contains("Observer:MainApplication=" + name + ".exe", run.Log);
        Assert.Contains("Se detecto que " + name + " se detuvo.", run.Log);
    }

    [Fact]
    public void LeavesRunningTargetAlone()
    {
        using var run = new ProgramRun(Exe);
        // A native program copied under a name of its own, so that its process carries that name.
        var name = "zvs" + Guid.NewGuid().ToString("N").Substring(0, 8);
        File.Copy("/bin/sleep", run.PathOf(name));
        run.Start(run.PathOf(name), "60");
        run.WriteConfig($"[Observer]\nMainApplication={run.PathOf(name)}\nIntervalTimeSeconds=1\n");

        run.StartProgram();

        Assert.True(ProgramRun.WaitFor(() => run.Log.Contains("Monitoring " + name)), run.Log);
        Thread.Sleep(2500);
        Assert.DoesNotContain("se detuvo", run.Log);
    }

    [Fact]
    public void LeavesRunningManagedTargetAlone()
    {
        // Under Mono another managed program is listed as mono-sgen; its name comes from its command line.
        var name = "Zvs" + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var target = new ProgramRun(Exe, name + ".exe");
        target.WriteConfig($"[Observer]\nMainApplication={target.WriteScript("idle")}\nIntervalTimeSeconds=60\n");
        target.StartProgram();
        using var run = new ProgramRun(Exe);
        run.WriteConfig($"[Observer]\nMainApplication={target.PathOf(name + ".exe")}\nIntervalTimeSeconds=1\n");

        run.StartProgram();

        Assert.True(ProgramRun.WaitFor(() => run.Log.Contains("Monitoring " + name)), run.Log);
        Thread.Sleep(2500);
        Assert.DoesNotContain("se detuvo", run.Log);
    }
}
