/*
 * Shared setup for the in-process VentaSmart tests. It starts one API server with altered data and
 * a temp folder with ventas/closed, current and canceled plus a seeded Farmatic.db. It writes
 * config.ini beside the test binaries and makes that folder current. RecordedPopupService and
 * PumpedContext take the place of the popup and the UI thread. The first records each request as a
 * string. The second queues posted work and runs it on the test thread while pumping WinForms
 * messages.
 */
using Microsoft.Data.Sqlite;
using Zalnomex.VentaSmart.Services;

// The main app reads config.ini beside the executable (here the tests' folder) and works in its
// current folder (the Farmatic database, ventas/): every test shares them and runs in one collection.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Every class marked with the VentaSmart collection receives this one fixture, built once for the
/// collection.
/// </summary>
[CollectionDefinition("VentaSmart")]
public class VentaSmartCollection : ICollectionFixture<VentaSmartFixture>
{
}

public sealed class VentaSmartFixture : IDisposable
{
    /// <summary>
    /// Seeded into the database and set on the app's Farmatic class by the tests.
    /// </summary>
    public const string Puesto = "PUESTO-TEST";

    public ApiStandIn Api { get; }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "zvs-main-" + Guid.NewGuid().ToString("N"));

    public VentaSmartFixture()
    {
        // The shipped data, with promotions refused and a customer whose code is not a number.
        Api = new ApiStandIn(File.ReadAllText(Path.Combine(ApiStandIn.RepoRoot, "stubs/ZalnomexApi/data.json"))
            .Replace("\"promociones_habilitadas\": true", "\"promociones_habilitadas\": false")
            .Replace("\"clientes\": [", "\"clientes\": [ { \"cod\": \"C-77\", \"tarjeta\": \"CLI0077\" },"));
        Directory.CreateDirectory(Folder);
        foreach (var folder in new[] { "closed", "current", "canceled" }) Directory.CreateDirectory(Path.Combine(Folder, "ventas", folder));
        // Overwrites any config.ini there, and tests that rewrite it put this text back
        // afterwards.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "config.ini"), Api.ApiSection + "[Application]\nERP=farmatic\nWindowMain=Farmatic\nWindowMainPattern=^Farmatic\n");
        FarmaticSeed.Seed(Path.Combine(Folder, "Farmatic.db"), Puesto);
        // Made current last, so the app's relative paths such as ventas/ resolve inside Folder.
        Directory.SetCurrentDirectory(Folder);
    }

    public void Dispose() => Api.Dispose();
}

internal static class FarmaticSeed
{
    /// <summary>The stand-in Farmatic database, seeded for the given machine.</summary>
    public static void Seed(string database, string puesto)
    {
        // Same steps as StatisticsTests.Seed, done for the main app's database.
        using var connection = new SqliteConnection($"Data Source={database}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(ApiStandIn.RepoRoot, "stubs/ErpDatabases/farmatic.sql")).Replace("@PUESTO@", puesto);
        command.ExecuteNonQuery();
    }
}

/// <summary>Records what the flow asks of the popup.</summary>
internal sealed class RecordedPopupService : IPopupService
{
    /// <summary>
    /// Locked on every access because popup flows call in from worker threads.
    /// </summary>
    private readonly List<string> _calls = new();

    /// <summary>
    /// Returns a copy, so callers can inspect it while calls keep arriving.
    /// </summary>
    public string[] Calls { get { lock (_calls) return _calls.ToArray(); } }

    private void Add(string call) { lock (_calls) _calls.Add(call); }

    /// <summary>
    /// Records the inverse of the disabled arguments, so s=True means the sustitutiva list is
    /// enabled.
    /// </summary>
    public void ShowPopup(string codigoNacional, nint hwnd, Guid traceId, nint hVentaWnd, bool sustitutivaDisabled, bool cruzadaDisabled) =>
        Add($"show {codigoNacional} {traceId} s={!sustitutivaDisabled} c={!cruzadaDisabled}");
    public void ShowPopupForUrl(string url, string codigoNacional, nint hwnd) => Add("url " + url);
    public void ClosePopup() => Add("close");
    public void HidePopup() => Add("hide");
    /// <summary>
    /// The data is serialized so tests can check which products were sent.
    /// </summary>
    public void HidratarPopup(string funcionJs, object datos) => Add($"{funcionJs} {Newtonsoft.Json.JsonConvert.SerializeObject(datos)}");
    public void DisposePopup() { }
#pragma warning disable CS0067
    public event EventHandler<(string codigoNacional, Guid traceId, nuint vWnd)>? VentasCruzadasClicked;
    public event EventHandler<(string codigoNacional, Guid traceId, nuint vWnd)>? SustitucionClicked;
    public event EventHandler<(int count, Guid traceId, nuint vWnd)>? SustitutivasFilled;
    public event EventHandler<(int count, Guid traceId, nuint vWnd)>? CruzadasFilled;
#pragma warning restore CS0067
}

/// <summary>A UI context whose posts the test thread runs, pumping WinForms messages meanwhile.</summary>
internal sealed class PumpedContext : SynchronizationContext
{
    /// <summary>
    /// Callback and state pairs, run in first-in first-out order.
    /// </summary>
    private readonly Queue<(SendOrPostCallback, object?)> _posts = new();

    public override void Post(SendOrPostCallback d, object? state) { lock (_posts) _posts.Enqueue((d, state)); }

    /// <summary>
    /// Installs itself as the current thread's context, so awaits on the test thread resume through
    /// this queue. Each pass runs at most one post, pumps messages and sleeps 20 ms.
    /// </summary>
    public bool RunUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        SetSynchronizationContext(this);
        while (!condition())
        {
            if (DateTime.Now > end) return false;
            (SendOrPostCallback, object?)? next = null;
            lock (_posts) if (_posts.Count > 0) next = _posts.Dequeue();
            if (next is { } post) post.Item1(post.Item2);
            System.Windows.Forms.Application.DoEvents();
            Thread.Sleep(20);
        }
        return true;
    }
}
