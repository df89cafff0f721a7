/*
 * Tests the main app in-process against the shared fixture. They cover configuration merging and
 * validation, REST status handling, a popup that is hydrated only after its own ready message,
 * browser page messages, the point-of-sale window hooks and the sale log they write. The
 * constructor points the Farmatic class's private static connection string and puesto at the
 * fixture by reflection. PopupCoordinator is static, so each popup test first initializes it with
 * its own service and closes any popup left over. VentaSmartProgramTests runs the built executable
 * instead.
 */
using System.Reflection;
using Newtonsoft.Json;
using Zalnomex.VentaSmart;
using Zalnomex.VentaSmart.Components;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Helpers;
using Zalnomex.VentaSmart.Services;
using Zalnomex.VentaSmart.Services.Imp;
using Zalnomex.VentaSmart.Services.Zalnomex;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;

[Collection("VentaSmart")]
public class VentaSmartTests
{
    private readonly VentaSmartFixture _fixture;
    private readonly ZalnomexRestService _rest;

    public VentaSmartTests(VentaSmartFixture fixture)
    {
        _fixture = fixture;
        // Uses the token the fixture's server accepts.
        _rest = new ZalnomexRestService(new ApiConnection { ApiUrl = fixture.Api.Url, Token = "token-local", PopupUrl = fixture.Api.Url + "/web/popup" });
        // These fields are static, so setting them affects every later test as well.
        typeof(Farmatic).GetField("_connectionString", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, "Server=local;Database=Farmatic;User Id=u;Password=p");
        typeof(Farmatic).GetField("_puestoName", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, VentaSmartFixture.Puesto);
    }

    /// <summary>The popup service over the shared browser, as the ERP profiles start it.</summary>
    private WebView2PopupService NewPopupService(PumpedContext context)
    {
        BrowserManager.Instance.Initialize();
        // The token given here holds a character that must be escaped in a URL. PopupPathEndToEnd
        // checks how it appears in the address.
        var service = new WebView2PopupService(_fixture.Api.Url + "/web/popup", _fixture.Api.Url, "token>local");
        // The context passed here is the one the tests later pump with RunUntil.
        service.Initialize(context);
        return service;
    }

    /// <summary>
    /// Every argument is sent as a string. For example, Message("notifySustitucion", "700001", t,
    /// 12) gives args ["700001", "&lt;t&gt;", "12"].
    /// </summary>
    private static string Message(string method, params object[] args) => JsonConvert.SerializeObject(new { method, args = args.Select(a => a.ToString()) });

    [Fact]
    public void ConfigurationUpdaterMergesSettingsAndManagerRefusesEmptyRequiredValues()
    {
        var iniPath = Path.Combine(AppContext.BaseDirectory, "config.ini");
        var fixtureIni = File.ReadAllText(iniPath);
        // Starts from a file with an extra key, an [API] section lacking Token and a foreign
        // section.
        File.WriteAllText(iniPath, "[Application]\nPublisher=Zalnomex\nName=VentaSmart\nViejo=1\n[API]\nApiUrl=http://a\n[Otra]\nA=1\n");
        try
        {
            ConfigurationUpdater.UpdateIniFromSettings(new Dictionary<string, Dictionary<string, object>>
            {
                ["Application"] = new() { ["ERP"] = "farmatic", ["PromocionEnabled"] = true, ["KeyUpCount"] = 2L },
                ["API"] = new() { ["Token"] = "t" },
                ["Nueva"] = new() { ["B"] = true },
            });

            // Given keys come first in their section, followed by the kept old ones; Viejo is
            // gone, while Publisher and Name remain. Strings are quoted, the bool is written
            // lowercase in [Application] and as True in the new section. New sections are
            // appended, and every section ends with a blank line.
            Assert.Equal(new[]
            {
                "[Application]", "ERP=\"farmatic\"", "PromocionEnabled=true", "KeyUpCount=2", "Publisher=Zalnomex", "Name=VentaSmart", "",
                "[API]", "ApiUrl=http://a", "Token=t", "",
                "[Otra]", "A=1", "",
                "[Nueva]", "B=True", "",
            }, File.ReadAllLines(iniPath));

            // An empty ApiUrl and an empty WindowMainPattern each make their getter throw with the
            // config class's name in the message.
            File.WriteAllText(iniPath, "[API]\nApiUrl=\nToken=t\nPopupUrl=http://p\n[Application]\nWindowMain=Farmatic\nWindowMainPattern=\n");
            ConfigurationManager.Reload();
            Assert.Contains("ApiConnection", Assert.Throws<Exception>(() => ConfigurationManager.GetApiConnection()).Message);
            Assert.Contains("ApplicationConfig", Assert.Throws<Exception>(() => ConfigurationManager.GetApplicationConfig()).Message);
        }
        finally
        {
            // Restores the fixture's config.ini even after a failed assertion, since other tests
            // read it.
            File.WriteAllText(iniPath, fixtureIni);
            ConfigurationManager.Reload();
        }
    }

    [Fact]
    public void RestServiceStatusHandling()
    {
        // With the fixture's data, 611111 has neither a recommendation nor substitutes, and with
        // promotions refused 600005 gives null. Card CLI0077 belongs to C-77, whose code is not a
        // number, so it gives null, as does an unknown card.
        Assert.False(_rest.CheckRecomendacionByCodigoNacioanal("611111")!.sustitutiva);
        Assert.Empty(_rest.GetSustitutivasAsync("611111"));
        Assert.Null(_rest.CheckPromocionByCodigoNacioanal("600005"));
        Assert.Null(_rest.GetCodigoClienteByNumeroTarjeta("CLI0077"));
        Assert.Null(_rest.GetCodigoClienteByNumeroTarjeta("NOPE"));
        Assert.Equal(1001, _rest.GetCodigoClienteByNumeroTarjeta("CLI1001"));

        var otherToken = new ZalnomexRestService(new ApiConnection { ApiUrl = _fixture.Api.Url, Token = "otro", PopupUrl = "" });
        // A refused token makes the call throw, with Unauthorized in the message.
        var error = Assert.Throws<Exception>(() => otherToken.CheckRecomendacionByCodigoNacioanal("600001"));
        Assert.Contains("Unauthorized", error.Message);
    }

    [Fact]
    public void PopupOpensForListsAndHydratesOnlyAfterItsOwnReady()
    {
        var popup = new RecordedPopupService();
        PopupCoordinator.Inicializar(popup);
        PopupCoordinator.CerrarPopup();
        var setup = new PopupRecomendacionSetup();

        // A product with two empty lists asks nothing of the popup.
        PopupFlowManager.ProcesarPopupParaCN("611111", setup, _rest);
        Assert.True(ProgramRun.WaitFor(() => PopupFlowManager.NoTieneSustitutivasNiCruzadas));
        Assert.Empty(popup.Calls);

        var traceId = PopupFlowManager.ProcesarPopupParaCN("600001", setup, _rest);
        Assert.True(ProgramRun.WaitFor(() => PopupFlowManager.TieneSustitutivas && PopupFlowManager.TieneCruzadas));
        Thread.Sleep(400);
        // A ready message for another trace id must not hydrate; the sleeps give any such wrong
        // call time to show up.
        PopupCoordinator.MarcarListo(Guid.NewGuid());
        Thread.Sleep(400);
        Assert.Equal(new[] { $"show 600001 {traceId} s=True c=True" }, popup.Calls);

        // The matching ready brings exactly one hydration call per list.
        PopupCoordinator.MarcarListo(traceId);
        Assert.True(ProgramRun.WaitFor(() => popup.Calls.Length == 3));
        var sustitutivas = popup.Calls.Single(c => c.StartsWith("recibirSustitutivas "));
        var cruzadas = popup.Calls.Single(c => c.StartsWith("recibirCruzadas "));
        Assert.Contains("\"700001\"", sustitutivas);
        Assert.Contains("\"800001\"", cruzadas);

        // The relaunch shows again with s=False and hydrates both lists anew in either order, so
        // they are sorted before comparing.
        PopupFlowManager.Relaunch(traceId, "600001", new PopupRecomendacionSetup { SustitutivaDisabled = true });
        PopupCoordinator.MarcarListo(traceId);
        Assert.True(ProgramRun.WaitFor(() => popup.Calls.Length == 6));
        Assert.Equal($"show 600001 {traceId} s=False c=True", popup.Calls[3]);
        Assert.Equal(new[] { cruzadas, sustitutivas }, popup.Calls.Skip(4).OrderBy(c => c));
        PopupCoordinator.CerrarPopup();
    }

    /// <summary>Answers the lists of 600001 only when the test lets it, and empty ones for any other product.</summary>
    private sealed class LateService : IZalnomexService
    {
        /// <summary>
        /// Until the test sets it, a lookup for 600001 blocks for up to 20 seconds.
        /// </summary>
        public readonly ManualResetEventSlim Release = new();
        public List<dynamic> GetSustitutivasAsync(string codigoNacional) => codigoNacional == "600001" && Release.Wait(20000) ? new List<dynamic> { "700001" } : new List<dynamic>();
        /// <summary>
        /// Both lists pass through the same gate, so 600001's answers come only after Release.
        /// </summary>
        public List<dynamic> GetVentasCruzadasAsync(string codigoNacional) => GetSustitutivasAsync(codigoNacional);
        public CheckRecomendacion? CheckRecomendacionByCodigoNacioanal(string codigoNacional) => throw new NotImplementedException();
        public PromocionMedicamento? CheckPromocionByCodigoNacioanal(string codigoNacional) => throw new NotImplementedException();
        public ConexionClienteGeneric GetConexionCliente() => throw new NotImplementedException();
        public ConexionClienteUnycopWin GetConexionClienteUnycopWin() => throw new NotImplementedException();
        public void NotifiyCurrentApplication(ApplicationInstanceInfo appInfo) => throw new NotImplementedException();
        public Dictionary<string, Dictionary<string, dynamic>>? GetInitSettings(string appName) => throw new NotImplementedException();
        public long? GetCodigoClienteByNumeroTarjeta(string cardNumber) => throw new NotImplementedException();
        public long? GetIdTrabajadorByNumeroTarjeta(string cardNumber) => throw new NotImplementedException();
    }

    [Fact]
    public void ListsOfAnEarlierProductArrivingLateAreDropped()
    {
        var popup = new RecordedPopupService();
        PopupCoordinator.Inicializar(popup);
        PopupCoordinator.CerrarPopup();
        var service = new LateService();

        PopupFlowManager.ProcesarPopupParaCN("600001", new PopupRecomendacionSetup(), service);
        // The second product is processed while the first one's lists are still pending.
        PopupFlowManager.ProcesarPopupParaCN("611111", new PopupRecomendacionSetup(), service);
        Assert.True(ProgramRun.WaitFor(() => PopupFlowManager.NoTieneSustitutivasNiCruzadas));
        // The first product's lists arrive after the second one took over, and they must neither
        // change the flags nor open the popup.
        service.Release.Set();
        Thread.Sleep(500);

        Assert.True(PopupFlowManager.NoTieneSustitutivasNiCruzadas);
        Assert.Empty(popup.Calls);
    }

    [Fact]
    public void PopupMessagesRaiseTheirEventsAndDropBadValues()
    {
        var context = new PumpedContext();
        var service = NewPopupService(context);
        // The page must exist before messages can be raised on it.
        BrowserManager.Instance.EnsureCoreWebView2InitializedAsync().Wait();
        var events = new List<string>();
        service.SustitucionClicked += (_, e) => { lock (events) events.Add($"vs {e.Item1} {e.Item2} {e.Item3}"); };
        service.VentasCruzadasClicked += (_, e) => { lock (events) events.Add($"vc {e.Item1} {e.Item2} {e.Item3}"); };
        service.SustitutivasFilled += (_, e) => { lock (events) events.Add($"fs {e.Item1} {e.Item2} {e.Item3}"); };
        service.CruzadasFilled += (_, e) => { lock (events) events.Add($"fc {e.Item1} {e.Item2} {e.Item3}"); };
        var page = BrowserManager.Instance.Browser.CoreWebView2!;
        var t = Guid.NewGuid();

        page.RaiseWebMessageReceived(Message("notifySustitucion", "700001", t, 12));
        page.RaiseWebMessageReceived(Message("notifyVentasCruzadas", "800001", t, 12));
        page.RaiseWebMessageReceived(Message("notifySustitutivasItemsFilled", 3, t, 12));
        page.RaiseWebMessageReceived(Message("notifyCruzadasItemsFilled", 2, t, 12));
        // Four bad messages follow: a trace id that is no Guid, a negative window handle, a count
        // that is no integer, and a message missing its handle. None may raise an event.
        page.RaiseWebMessageReceived(Message("notifySustitucion", "700001", "no-guid", 12));
        page.RaiseWebMessageReceived(Message("notifyVentasCruzadas", "800001", t, -1));
        page.RaiseWebMessageReceived(Message("notifySustitutivasItemsFilled", "3.0", t, 12));
        page.RaiseWebMessageReceived(Message("notifyCruzadasItemsFilled", 2, t));

        // Waits for the four good events, then pauses so any wrongly accepted one would also
        // arrive. Sorting removes arrival order from the check.
        Assert.True(ProgramRun.WaitFor(() => { lock (events) return events.Count == 4; }));
        Thread.Sleep(300);
        Assert.Equal(new[] { $"fc 2 {t} 12", $"fs 3 {t} 12", $"vc 800001 {t} 12", $"vs 700001 {t} 12" }, events.OrderBy(e => e));

        // __close must hide the coordinator's popup, and RunUntil runs the posted work on this
        // thread.
        PopupCoordinator.Inicializar(new RecordedPopupService());
        PopupCoordinator.MostrarSiempre(t, "600001", new PopupRecomendacionSetup());
        page.RaiseWebMessageReceived(Message("__close"));
        Assert.True(context.RunUntil(() => !PopupCoordinator.EsPopupMostrado()));
    }

    [Fact]
    public void PointOfSaleWindowAndFocusOpenThePopupAndWriteTheSaleLog()
    {
        var context = new PumpedContext();
        var service = NewPopupService(context);
        PopupCoordinator.Inicializar(service);
        PopupCoordinator.CerrarPopup();
        var browser = BrowserManager.Instance.Browser;
        var farmatic = new FarmaticWindowService(new WindowOptions { WindowMain = "Farmatic", WindowMainPattern = "^Farmatic" }, service, _rest);
        farmatic.RegisterForegroundWindowChangedEvent();

        // What the point of sale does: its main window comes to the front, then a sale line takes the focus.
        File.AppendAllText("pos-events.txt", "window Farmatic Farmacias\nfocus 600003\n");

        // Waits until the browser has navigated for 600003 and the current sale log holds its p1
        // line.
        Assert.True(context.RunUntil(() => browser.Source?.ToString().Contains("product=600003&token=") == true && File.Exists("ventas/current/venta.txt")
            && File.ReadAllText("ventas/current/venta.txt").Contains(";op=p1;cn=600003")));
        Assert.True(browser.FindForm()!.Visible);
        // The cfg line records sustitutiva enabled and cruzada disabled for this product.
        Assert.Contains(";op=cfg;cn=600003;cfg_vs=true;cfg_vc=false", File.ReadAllText("ventas/current/venta.txt"));
        service.ClosePopup();
        farmatic.UnregisterForegroundWindowChangedEvent();
        // Removed so later tests start without this sale log.
        File.Delete("ventas/current/venta.txt");
    }

    [Fact]
    public void PopupPathEndToEnd()
    {
        var context = new PumpedContext();
        var service = NewPopupService(context);
        PopupCoordinator.Inicializar(service);
        PopupCoordinator.CerrarPopup();
        Guid? clicked = null;
        service.SustitucionClicked += (_, e) => clicked = e.Item2;
        var browser = BrowserManager.Instance.Browser;

        var traceId = PopupFlowManager.ProcesarPopupParaCN("600001", new PopupRecomendacionSetup(), _rest);

        // Navigation runs as posted UI work, so RunUntil must pump it.
        Assert.True(context.RunUntil(() => browser.Source?.ToString().Contains($"product=600001&token=") == true && browser.Source.ToString().Contains($"traceId={traceId}")));
        Assert.True(browser.FindForm()!.Visible);
        // Compares the token as it has to appear in the address, encoded and escaped, rather than
        // the raw value.
        Assert.True(browser.Source.AbsoluteUri.Contains("&token=dG9rZW4%2BbG9jYWw6&"), browser.Source.AbsoluteUri);
        var page = browser.CoreWebView2!;
        // The hydration scripts appear only after the ready message for this trace.
        page.RaiseWebMessageReceived(Message("notifyPopupReady", traceId));
        Assert.True(context.RunUntil(() => page.Scripts.Any(s => s.StartsWith("recibirSustitutivas([")) && page.Scripts.Any(s => s.StartsWith("recibirCruzadas(["))));
        // A click message for this trace raises SustitucionClicked carrying that trace id.
        page.RaiseWebMessageReceived(Message("notifySustitucion", "700001", traceId, 0));
        Assert.True(context.RunUntil(() => clicked == traceId));
        service.ClosePopup();
    }

    [Fact]
    public void SaleCloseAndLineDeletionNeedGreaterId()
    {
        var service = new FarmaticWindowService(new WindowOptions { WindowMain = "Farmatic", WindowMainPattern = "^Farmatic" }, new RecordedPopupService(), _rest);
        bool Detect(string name) => (bool)typeof(FarmaticWindowService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(service, null)!;

        // With 119 stored, the database holds a greater id, so detection returns true and stores
        // 120. A second call then finds nothing newer; the same happens for deletions from 44 to
        // 45.
        Farmatic.SetLastCierreDeVentaNumber(119);
        Assert.True(Detect("DetectIfCierreVentaWasSuccess"));
        Assert.Equal(120, Farmatic.GetLastCierreDeVentaNumber());
        Assert.False(Detect("DetectIfCierreVentaWasSuccess"));

        Farmatic.SetLastBorradoLineasVentaNumber(44);
        Assert.True(Detect("DetectIfBorradoLineasVentaWasDone"));
        Assert.Equal(45, Farmatic.GetLastBorradoLineasVentaNumber());
        Assert.False(Detect("DetectIfBorradoLineasVentaWasDone"));
    }

    [Fact]
    public void SaleLogFollowsPopupEventsAndMovesToClosedOnConfirmedClose()
    {
        Farmatic.SetLastOperacionTemporalCanceledNumber(7);
        var popup = new RecordedPopupService();
        PopupCoordinator.Inicializar(popup);
        PopupCoordinator.CerrarPopup();
        FarmaticControlFocusEventHelper.SetHook(IntPtr.Zero, popup, _rest);

        FarmaticControlFocusEventHelper.OnFocoLineaVenta((IntPtr)5, "600001");
        // Both lists answered, so no task of this popup is left to open one in a later test.
        Assert.True(ProgramRun.WaitFor(() => PopupFlowManager.TieneSustitutivas && PopupFlowManager.TieneCruzadas));
        // The trace id is the second field of the p1 line, after "traceId=".
        var p1 = File.ReadAllLines("ventas/current/venta.txt").Single(l => l.Contains(";op=p1;"));
        var traceId = Guid.Parse(p1.Split(';')[1].Substring("traceId=".Length));
        // The steps act as the popup reporting 2 items and the choice of 700001, then focus moves
        // to the chosen line and back to the origin. That return counts as a relaunched popup.
        FarmaticControlFocusEventHelper.WriteRealItemsForOperacion(traceId, (UIntPtr)5, "fs", 2);
        FarmaticControlFocusEventHelper.WriteRecomendacionSeleccionada(traceId, (UIntPtr)5, "vs", "700001");
        FarmaticControlFocusEventHelper.SetCurrentRecomendacionHasCruzada(true);
        FarmaticWindowService.SetCodigoNacionalWrote(true);
        FarmaticControlFocusEventHelper.OnFocoLineaVenta((IntPtr)5, "700001");
        FarmaticControlFocusEventHelper.OnFocoLineaVenta((IntPtr)5, "600001");
        Assert.True(FarmaticControlFocusEventHelper.IsFromRelaunchedPopup());

        FarmaticControlFocusEventHelper.WaitUntilVentaGrillaHaveFocusForCierreDeVenta();

        // The sale log moves from current to closed under the sale's id.
        Assert.True(ProgramRun.WaitFor(() => File.Exists("ventas/closed/VID1000.txt")));
        Assert.False(File.Exists("ventas/current/venta.txt"));
        // Strips the datetime and traceId prefix to compare operations in order. The first five
        // lines carry the popup's trace and the vf line does not.
        var lines = File.ReadAllLines("ventas/closed/VID1000.txt").Select(l => l.Substring(l.IndexOf(";op=") + 1)).ToArray();
        Assert.Equal(new[] { "op=cfg;cn=600001;cfg_vs=true;cfg_vc=true", "op=p1;cn=600001", "op=fs;cn=600001;items=2", "op=vs;cn=700001", "op=p2;cn=600001", "op=vf;cn=;ve=MARTA" }, lines);
        Assert.All(File.ReadAllLines("ventas/closed/VID1000.txt").Take(5), l => Assert.Contains($"traceId={traceId};", l));
        PopupCoordinator.CerrarPopup();
        FarmaticControlFocusEventHelper.RemoveHook();
    }
}

public class VentaSmartProgramTests
{
    [Fact]
    public void StartsFarmaticProfileFromInitSettingsAndNotifiesTheApi()
    {
        using var api = new ApiStandIn();
        using var run = new ProgramRun("Zalnomex.VentaSmart.exe");
        // config.ini says unycop. The assertions below expect the Farmatic profile and config.ini
        // rewritten to farmatic.
        run.WriteConfig(api.ApiSection + "[Application]\nERP=unycop\n");
        // Started from another folder: config.ini is read beside the executable.
        var trabajo = Directory.CreateDirectory(run.PathOf("trabajo")).FullName;
        // The database sits in the working folder, not beside the executable.
        FarmaticSeed.Seed(Path.Combine(trabajo, "Farmatic.db"), Environment.MachineName);

        run.StartProgram(workingDirectory: trabajo);

        // The server records the instance notice, and its erp field names the profile that
        // started.
        Assert.True(ProgramRun.WaitFor(() => api.Received("instancias.txt").Contains("\"erp\":\"Farmatic\""), 30), run.Log);
        Assert.Contains("Iniciando Application.Run()", run.Log);
        Assert.Contains("init: DB última venta Id: 1000", run.Log);
        Assert.Contains("ERP=\"farmatic\"", File.ReadAllText(run.PathOf("config.ini")));
        // ventas/post-error is created in the working folder, not beside the executable.
        Assert.True(Directory.Exists(Path.Combine(trabajo, "ventas/post-error")));
    }
}
