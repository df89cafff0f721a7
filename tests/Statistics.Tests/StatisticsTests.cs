/*
 * Tests the statistics program at several levels. They cover parsing popup log lines, grouping a
 * closed sale's log into per-popup operations, and each ERP analyzer's per-line verdicts against
 * databases seeded from the repository's SQL scripts. They also cover the notifier filing accepted
 * and refused posts apart, and a run of the built executable that watches for closed sales.
 * SaleLog is the shared input, and Lines expands its compact entries into full log lines. Each
 * test gets its own temp folder as current directory, which Dispose restores.
 */
using System.Reflection;
using Microsoft.Data.Sqlite;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Statistics;

// The analyzers work in the current folder, which these tests set; ConfigurationManager reads
// config.ini beside the executable, here the tests' folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StatisticsTests : IDisposable
{
    /// <summary>
    /// Substituted into the seed scripts and given to the analyzers, so the queried rows belong to
    /// this puesto.
    /// </summary>
    private const string Puesto = "PUESTO-TEST";

    /// <summary>A closed sale's popup log with one popup for each case the analysis tells apart.</summary>
    private static readonly string[] SaleLog = Lines(
        "t1;p1;600001", "t1;cfg;600001;cfg_vs=true;cfg_vc=true", "t1;fs;600001;items=2", "t1;fc;600001;items=1",
        "t2;p1;600002", "t2;cfg;600002;cfg_vs=true;cfg_vc=true", "t2;fs;600002;items=1",
        "t3;p1;600003", "t3;cfg;600003;cfg_vs=true;cfg_vc=true", "t3;fs;600003;items=2", "t3;vs;700001",
        "t4;p1;600004", "t4;cfg;600004;cfg_vs=true;cfg_vc=true", "t4;fs;600004;items=2", "t4;vs;700004",
        "t5;p1;600005", "t5;cfg;600005;cfg_vs=true;cfg_vc=true", "t5;fs;600005;items=0", "t5;fc;600005;items=3", "t5;vc;800001",
        "t6;p1;600006", "t6;cfg;600006;cfg_vs=true;cfg_vc=true", "t6;fs;600006;items=0", "t6;vc;800006",
        "t7;p1;600007", "t7;cfg;600007;cfg_vs=true;cfg_vc=false", "t7;fs;600007;items=0",
        "t8;p1;600008", "t8;fs;600008;items=1",
        "t9;p1;600009", "t9;cfg;600009;cfg_vs=true;cfg_vc=true", "t9;fs;600009;items=1", "t9;vs;700009",
        "t9;p2;600009", "t9;fs;600009;items=1", "t9;vc;800009",
        "tv;vf;;ve=MARTA");

    /// <summary>
    /// Unique per test, because xUnit builds a new class instance for every test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "zvs-stats-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor switches folders, so Dispose can go back.
    /// </summary>
    private readonly string _previousFolder = Directory.GetCurrentDirectory();

    public StatisticsTests()
    {
        Directory.CreateDirectory(_folder);
        Directory.SetCurrentDirectory(_folder);
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previousFolder);
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>
    /// Each entry is traceId;op;cn followed by extra key=value fields, and an empty cn is left out.
    /// For example, "t1;fs;600001;items=2" at index 2 becomes
    /// "...10:00:02;traceId=t1;op=fs;cn=600001;items=2". The index gives every line a distinct
    /// time: index 61 gives 10:01:01.
    /// </summary>
    private static string[] Lines(params string[] entries) => entries.Select((entry, i) =>
    {
        var p = entry.Split(';');
        return $"datetime=2026-12-14 10:{i / 60:00}:{i % 60:00};traceId={p[0]};op={p[1]}" + (p[2] != "" ? ";cn=" + p[2] : "") + string.Concat(p.Skip(3).Select(x => ";" + x));
    }).ToArray();

    internal static void Seed(string sqlFile, string database, string puesto = Puesto)
    {
        using var connection = new SqliteConnection($"Data Source={database}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = File.ReadAllText(Path.Combine(ApiStandIn.RepoRoot, "stubs/ErpDatabases", sqlFile)).Replace("@PUESTO@", puesto);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Calls the analyzer's private per-sale method by reflection. Anything it throws arrives
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static RecomendacionVentaStatistics Statistics(string ventaId, string[] logs) =>
        (RecomendacionVentaStatistics)typeof(Analyzer).GetMethod("AnalyzeRecomendacionVentaStatisticsFromLogsForVentaId", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { ventaId, logs })!;

    [Fact]
    public void ParseLogDropsBadLinesAndReadsCfgAndItems()
    {
        // ParseLog records each cfg line's two flags here, keyed by cn.
        var configuraciones = new Dictionary<string, (bool, bool)>();

        // Null comes back for a line without traceId, without datetime, or with an unparsable
        // datetime. The same holds for a non-boolean cfg flag, a non-integer items value, or a
        // repeated key.
        Assert.Null(Analyzer.ParseLog("traceId=t1;op=p1;cn=1", configuraciones));
        Assert.Null(Analyzer.ParseLog("datetime=2026-12-14 10:00:00;op=p1;cn=1", configuraciones));
        Assert.Null(Analyzer.ParseLog("datetime=no;traceId=t1;op=p1", configuraciones));
        Assert.Null(Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=cfg;cn=1;cfg_vs=yes", configuraciones));
        Assert.Null(Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=fs;items=many", configuraciones));
        Assert.Null(Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=p1;op=p2", configuraciones));

        // The flag value 'True' reads as true, and a missing cfg_vc reads as false. A field
        // without '=' does not reject the line.
        var cfg = Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=cfg;cn=600001;cfg_vs=True;extra", configuraciones)!;
        Assert.Equal((true, false), (cfg.CfgVs, cfg.CfgVc));
        Assert.Equal((true, false), configuraciones["600001"]);
        Assert.Null(cfg.Items);

        // items is read for fs and fc lines. On a vs line it stays null even when present.
        Assert.Equal(3, Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=fc;items=3", configuraciones)!.Items);
        Assert.Null(Analyzer.ParseLog("datetime=2026-12-14 10:00:00;traceId=t1;op=vs;items=3;cn=7", configuraciones)!.Items);
    }

    [Fact]
    public void HeaderAndOperationsGroupedByTraceAndHeaderRequired()
    {
        // The header comes from the trace of the vf line. Traces t1 to t9 give nine operations,
        // with both popups of t9 merged into one.
        var statistics = Statistics("1000", SaleLog);

        Assert.Equal(("1000", "tv", "MARTA"), (statistics.IdVenta, statistics.TraceId, statistics.Vendedor));
        Assert.Equal(9, statistics.Operaciones.Count);
        var t9 = statistics.Operaciones.Single(o => o.TraceId == "t9");
        // t9 keeps the origin of p1 and takes one chosen product from each of its two popups.
        Assert.Equal(("600009", "700009", "800009", true, false), (t9.MedicamentoOrigen, t9.MedicamentoSustitutiva, t9.MedicamentoCruzada, t9.SustitutivaConfigurada, t9.CruzadaConfigurada));
        var t5 = statistics.Operaciones.Single(o => o.TraceId == "t5");
        Assert.Equal((false, true), (t5.SustitutivaConfigurada, t5.CruzadaConfigurada));

        // The first four lines hold only trace t1 and no vf line. Without a header the method
        // throws InvalidOperationException, wrapped by the reflection call.
        var error = Assert.Throws<TargetInvocationException>(() => Statistics("1000", SaleLog.Take(4).ToArray()));
        Assert.IsType<InvalidOperationException>(error.InnerException);
    }

    [Theory]
    [InlineData("farmatic")]
    [InlineData("nixfarma")]
    [InlineData("unycop")]
    public void CustomAnalysisAgainstSeededDatabase(string erp)
    {
        // The nixfarma seed script uses sale id 100000001, and the others use 1000.
        var ventaId = erp == "nixfarma" ? "100000001" : "1000";
        var statistics = Statistics(ventaId, SaleLog);
        // An operation with no log lines of its own, which must come out as MISSING.
        statistics.Operaciones.Add(new RecomendacionVentaStatistics.Operacion { TraceId = "t-missing", MedicamentoOrigen = "600010" });

        // Each record holds trace id, origin cn, popup label, line id, cn and result codes.
        List<(string, string, string, int, string, string)> records;
        switch (erp)
        {
            case "farmatic":
                Seed("farmatic.sql", "Farmatic.db");
                // Set directly so the analyzer asks for this puesto's rows.
                AnalyzerFarmatic._puestoNombre = Puesto;
                AnalyzerFarmatic.SetConnectionString("Server=local;Database=Farmatic;User Id=u;Password=p");
                records = AnalyzerFarmatic.AnalyzeCustom(ventaId, SaleLog, statistics);
                break;
            case "nixfarma":
                Seed("nixfarma.sql", "nixfarma.db");
                AnalyzerNixfarma._puestoNombre = Puesto;
                AnalyzerNixfarma.SetConnectionString("User Id=u;Password=p;Data Source=127.0.0.1:1521/nixfarma");
                records = AnalyzerNixfarma.AnalyzeCustom(ventaId, SaleLog, statistics);
                break;
            default:
                // This analyzer reads two databases, each seeded from its own script.
                Seed("unycop-ventas.sql", "Ventas.db");
                Seed("unycop-curventa.sql", "CurVenta.db");
                AnalyzerUnycop.SetConnectionStringVentas(@"Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\FarmaWin\Datos\Ventas.accdb;Mode=Read;");
                records = AnalyzerUnycop.AnalyzeCustom(ventaId, SaleLog, statistics);
                break;
        }

        // Every ERP must give the same rows, and joining each record into one string shows a whole
        // mismatching row. t8, the only trace without a cfg line, is labelled x with
        // CONFLICT_POPUP_CN_ANALYSIS. t9 yields one record per popup.
        Assert.Equal(new[]
        {
            "t1;600001;p1;1;600001;POPUP_CLOSED_MANUALY",
            "t2;600002;p1;0;600002;POPUP_CLOSED_MANUALY,ORIGIN_CN_REMOVED_MANUALY",
            "t3;600003;p1_vs;2;700001;SUSTITUTIVA_REGISTERED_IN_SALE",
            "t4;600004;p1_vs;0;700004;SUSTITUTIVA_FAIL_NOT_REGISTERED_IN_SALE",
            "t5;600005;p1_vc;3;800001;CRUZADA_REGISTERED_IN_SALE",
            "t6;600006;p1_vc;0;800006;CRUZADA_FAIL_NOT_REGISTERED_IN_SALE",
            "t7;600007;p1;0;600007;SHOW_EMPTY_POPUP",
            "t8;600008;x;0;600008;CONFLICT_POPUP_CN_ANALYSIS",
            "t9;600009;p1_vs;4;700009;SUSTITUTIVA_REGISTERED_IN_SALE",
            "t9;600009;p2_vc;5;800009;CRUZADA_REGISTERED_IN_SALE",
            "t-missing;600010;x;0;600010;MISSING",
        }, records.Select(r => $"{r.Item1};{r.Item2};{r.Item3};{r.Item4};{r.Item5};{r.Item6}"));
    }

    [Fact]
    public void TnsAliasIsMatchedAsAWholeName()
    {
        // OLD_NIXFARMA comes first and ends with NIXFARMA, so a plain substring search would
        // return the viejo block. Only the exact alias's block passes.
        var tns = "OLD_NIXFARMA = (DESCRIPTION = (ADDRESS = (PROTOCOL = TCP)(HOST = viejo)))\nNIXFARMA = (DESCRIPTION = (ADDRESS = (PROTOCOL = TCP)(HOST = nuevo)))";
        var block = (System.Text.RegularExpressions.Match)typeof(Zalnomex.VentaSmart.OracleTnsAnalyzer)
            .GetMethod("FindTnsAliasBlock", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { tns, "NIXFARMA" })!;

        Assert.Contains("HOST = nuevo", block.Groups["block"].Value);
    }

    [Fact]
    public void NotifierKeepsAcceptedPostsApartFromRefusedOnes()
    {
        using var api = new ApiStandIn();
        Directory.CreateDirectory("ventas/post");
        Directory.CreateDirectory("ventas/post-error");
        // ConfigurationManager reads config.ini beside the test binaries, so the [API] section is
        // written there and reloaded before each post.
        var iniPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
        File.WriteAllText(iniPath, api.ApiSection);
        ConfigurationManager.Reload();

        Notifier.SendRecomendacionVentastatisticsAsync(new RecomendacionVentaStatistics { IdVenta = "1" }).Wait();
        // The second post uses a token the server refuses.
        File.WriteAllText(iniPath, api.ApiSection.Replace("token-local", "otro"));
        ConfigurationManager.Reload();
        Notifier.SendRecomendacionVentastatisticsAsync(new RecomendacionVentaStatistics { IdVenta = "2" }).Wait();

        // Accepted sales are kept as ventas/post/VID<id>.json and refused ones under post-error,
        // relative to the current folder. The server recorded only the accepted one.
        Assert.Equal(new[] { "VID1.json" }, Directory.GetFiles("ventas/post").Select(Path.GetFileName));
        Assert.Equal(new[] { "VID2.json" }, Directory.GetFiles("ventas/post-error").Select(Path.GetFileName));
        Assert.Contains("\"IdVenta\":\"1\"", api.Received("estadisticas.txt"));
        Assert.DoesNotContain("\"IdVenta\":\"2\"", api.Received("estadisticas.txt"));
    }

    [Fact]
    public void ClosedSaleIsAnalysedOnceAndPostedWithFarmaticAnalysis()
    {
        using var api = new ApiStandIn();
        using var run = new ProgramRun("Zalnomex.VentaSmart.Statistics.exe");
        run.WriteConfig(api.ApiSection + "[Application]\nERP=farmatic\n");
        // Seeded with this machine's name as puesto, instead of the fixed value used in-process.
        Seed("farmatic.sql", run.PathOf("Farmatic.db"), Environment.MachineName);
        Directory.CreateDirectory(run.PathOf("ventas/post"));
        Directory.CreateDirectory(run.PathOf("ventas/post-error"));
        run.StartProgram();
        // Files are dropped only after the start message, so they arrive while the program is
        // already waiting.
        Assert.True(ProgramRun.WaitFor(() => run.Log.Contains("Esperando ventas cerradas")), run.Log);

        // VIDx1.txt has no numeric id and must stay as it is. VID1000.txt is analysed and renamed
        // with the ANALYZED-- prefix.
        File.WriteAllLines(run.PathOf("ventas/closed/VIDx1.txt"), SaleLog);
        File.WriteAllLines(run.PathOf("ventas/closed/VID1000.txt"), SaleLog);

        Assert.True(ProgramRun.WaitFor(() => File.Exists(run.PathOf("ventas/post/VID1000.json"))), run.Log);
        // The extra second gives a repeated post of the same sale time to appear before the
        // single-post check.
        Thread.Sleep(1000);
        Assert.True(File.Exists(run.PathOf("ventas/closed/ANALYZED--VID1000.txt")));
        Assert.True(File.Exists(run.PathOf("ventas/closed/VIDx1.txt")));
        // The server stores one line per received post, so exactly one non-blank line means one
        // post.
        var posts = api.Received("estadisticas.txt").Split('\n').Where(l => l.Trim() != "").ToArray();
        var post = Assert.Single(posts);
        Assert.Contains("*** CUSTOM FARMATIC ANALYSIS ***", post);
        // The t3 record as it is formatted inside the post.
        Assert.Contains("traceId=t3;cn_origen=600003;op=p1_vs;idNLinea=2;cn=700001;result=SUSTITUTIVA_REGISTERED_IN_SALE", post);
    }
}
