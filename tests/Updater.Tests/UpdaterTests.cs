/*
 * Tests the updater's UpdateService. It must read the highest installer version from a directory
 * listing, build a download address that stays on the update server, and compare versions. Its
 * check must offer an update through the synchronization context unless that version was
 * dismissed. PostedContext captures posted callbacks instead of running them, so a test sees
 * whether an offer was made and can run it itself. The last test starts the built executable with
 * no update address and expects it to log a warning and exit.
 */
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Zalnomex.VentaSmart.Updater;

public class UpdaterTests
{
    /// <summary>
    /// Keeps only the callbacks; tests run them with a null state.
    /// </summary>
    private sealed class PostedContext : SynchronizationContext
    {
        public readonly List<SendOrPostCallback> Posted = new();
        public override void Post(SendOrPostCallback d, object? state) => Posted.Add(d);
    }

    /// <summary>
    /// Every service uses the installer prefix VentaSmartSetup. Without a given context, a new
    /// PostedContext keeps offers from running on their own.
    /// </summary>
    private static UpdateService Service(string url = "http://127.0.0.1:1/updates/", SynchronizationContext? context = null) =>
        new(url, "VentaSmartSetup", 20, context ?? new PostedContext());

    [Fact]
    public void ListingGivesHighestVersionOfTheInstallerOnly()
    {
        var html = "<a href=\"VentaSmartSetup-v1.2.0.exe\">a</a> <a href=\"VentaSmartSetup-v1.10.0.exe\">b</a> " +
                   "<a href=\"Other-v9.0.0.exe\">c</a> <a href=\"VentaSmartSetup-v2.0.0.msi\">d</a>";

        // Versions compare numerically, so 1.10.0 wins over 1.2.0. The other prefix and the .msi
        // link are ignored.
        Assert.Equal("1.10.0", Service().ParseLatestVersion(html));
        // A listing without a matching installer gives null.
        Assert.Null(Service().ParseLatestVersion("<a href=\"Other-v9.0.0.exe\">c</a>"));
    }

    [Fact]
    public void DownloadUrlResolvesRelativeHrefAndKeepsAbsoluteOneOnTheUpdateServerOnly()
    {
        var service = Service("http://127.0.0.1:5080/updates");

        // The base address has no trailing slash, yet a relative href resolves inside updates/.
        Assert.Equal("http://127.0.0.1:5080/updates/VentaSmartSetup-v1.0.1.exe",
            service.ParseDownloadUrl("<a href=\"VentaSmartSetup-v1.0.1.exe\">x</a>", "1.0.1"));
        Assert.Equal("http://127.0.0.1:5080/f/VentaSmartSetup-v1.0.1.exe",
            service.ParseDownloadUrl("<a href=\"http://127.0.0.1:5080/f/VentaSmartSetup-v1.0.1.exe\">x</a>", "1.0.1"));
        // Absolute and protocol-relative links to another host give null, as does a link for a
        // different version.
        Assert.Null(service.ParseDownloadUrl("<a href=\"https://example.org/f/VentaSmartSetup-v1.0.1.exe\">x</a>", "1.0.1"));
        Assert.Null(service.ParseDownloadUrl("<a href=\"//example.org/VentaSmartSetup-v1.0.1.exe\">x</a>", "1.0.1"));
        Assert.Null(service.ParseDownloadUrl("<a href=\"VentaSmartSetup-v1.0.2.exe\">x</a>", "1.0.1"));
    }

    [Fact]
    public void OnlyNewerVersionCounts()
    {
        var service = Service();
        // Only a strictly greater latest version counts, and an unparsable current version gives
        // false.
        Assert.True(service.IsNewerVersion("1.0.0", "1.0.1"));
        Assert.False(service.IsNewerVersion("1.0.1", "1.0.1"));
        Assert.False(service.IsNewerVersion("1.2.0", "1.1.9"));
        Assert.False(service.IsNewerVersion("?", "1.1.9"));
    }

    [Fact]
    public void CheckAgainstListingOffersUpdateUnlessThatVersionWasDismissed()
    {
        // The listing server's port lies in 20000 to 39999, since Next's upper bound is exclusive.
        var port = new Random().Next(20000, 40000);
        var listing = "<a href=\"VentaSmartSetup-v98.0.0.exe\">x</a>";
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/updates/");
        listener.Start();
        // Serves whatever listing holds at the time for GET and an empty body otherwise, so
        // reassigning listing changes later answers.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var body = Encoding.UTF8.GetBytes(context.Request.HttpMethod == "GET" ? listing : "");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        var posted = new PostedContext();
        var service = Service($"http://127.0.0.1:{port}/updates", posted);
        // CheckForUpdateAsync is private and is run on a pool thread. It must finish within 20
        // seconds.
        void Check() => Assert.True(Task.Run(() => (Task)typeof(UpdateService).GetMethod("CheckForUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!).Wait(20000));

        Check();
        var offered = Assert.Single(posted.Posted);
        // The offer runs twice, yet exactly one notification form must be open.
        offered(null);
        offered(null);
        var form = Application.OpenForms.OfType<UpdateNotificationForm>().Single();
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "Nueva version: 98.0.0");
        form.Close();

        // Once 98.0.0 is dismissed the same listing posts nothing more. A newer listed version is
        // offered again.
        service.DismissVersion("98.0.0");
        Check();
        Assert.Single(posted.Posted);

        listing = "<a href=\"VentaSmartSetup-v99.0.0.exe\">x</a>";
        Check();
        Assert.Equal(2, posted.Posted.Count);
    }

    [Fact]
    public void EndsWithWarningWithoutUpdateUrl()
    {
        // [Update] has no UpdateUrl: the program must exit within 30 seconds and log that the
        // section is incomplete.
        using var run = new ProgramRun("Zalnomex.VentaSmart.Updater.exe");
        run.WriteConfig("[Update]\nInstallerFilename=VentaSmartSetup\n");

        var updater = run.StartProgram();

        Assert.True(updater.WaitForExit(30000));
        Assert.Contains("Configuracion [Update] incompleta", run.Log);
    }
}
