/*
 * Checks the barcode reader's helpers directly and then the whole program. The helper tests cover
 * how a code is classified from its content, how feature flags come from the application config,
 * and how navigation URLs are built from the base page and the optional counters. The last test
 * serves API data through ApiStandIn, feeds scans and Shift keys to the running program on
 * standard input, and compares the log lines it writes for each.
 */
using Zalnomex.VentaSmart.LectorBarras;
using static Zalnomex.VentaSmart.LectorBarras.LectorBarras;

public class LectorBarrasTests
{
    [Theory]
    [InlineData("0108470001234567215ABCDEF", "QR")]
    [InlineData("8470001234567", "Ean13")]
    [InlineData("1234567", "Code39Portugal")]
    [InlineData("CLI1001", "PersonCard")]
    [InlineData("12345678", "PersonCard")]
    public void ClassifiesEachBarcodeType(string code, string type)
    {
        Assert.Equal(type, GetBarcodeInfo(code).Type.ToString());
    }

    [Fact]
    public void FeatureFlagIsOnUnlessFalseAndAllOnWithoutValues()
    {
        // An AppConfig with only a URL must give exactly Features.Default.
        Assert.Equal(Zalnomex.LectorBarras.LectorBarras.Flags.Features.Default, CreateFeatures(new AppConfig("http://h/cm/x")));

        // Only the text False switches a flag off: "true", an empty value and ShiftF7, which is
        // never set, all leave their flags on.
        var features = CreateFeatures(new AppConfig("http://h/cm/x") { ShiftF4 = "False", ShiftF1 = "true", ShiftF3 = "" });

        Assert.True(features.ShiftF1 && features.ShiftF3 && features.ShiftF7);
        Assert.False(features.ShiftF4);
    }

    [Fact]
    public void NavigationUrlsWithAndWithoutTurnosAndCounters()
    {
        var bare = new NavigationUrlProvider(NavigationConfig.CreateFromApplicationConfig(new AppConfig("http://h/app/cm/inicio")));
        // Without MostradorCustom the counter segment is 1, and the page after cm/ is replaced by
        // the client path; without UrlTurnos the turnos URL is empty.
        Assert.Equal("http://h/app/cm/clientes/informacion/42/1", bare.GetUrlInformacionClientesByCodigoCliente(42));
        Assert.Equal("http://h/app/cm/mensajes-internos/listado-mensajes-trabajador/7", bare.GetUrlMensajesTrabajadorByCodigoTrabajador(7));
        Assert.Equal("http://h/app/cm/recomendaciones/direct/no", bare.GetUrlRecomendaciones());
        Assert.Equal("http://h/app/cm/inicio", bare.GetUrlNavigationCustom());
        Assert.Equal("", bare.GetUrlTurnos());

        var withCounters = new NavigationUrlProvider(NavigationConfig.CreateFromApplicationConfig(
            new AppConfig("http://h/app/cm/inicio") { UrlTurnos = "http://t/turnos/", MostradorCustom = "4", MostradorTurnos = "5" }));
        // MostradorCustom 4 replaces the 1 above, and MostradorTurnos 5 is appended to UrlTurnos,
        // which already ends in a slash.
        Assert.Equal("http://h/app/cm/clientes/informacion/42/4", withCounters.GetUrlInformacionClientesByCodigoCliente(42));
        Assert.Equal("http://t/turnos/5", withCounters.GetUrlTurnos());
    }

    [Fact]
    public void ScannedCardsOpenPagesAndShiftKeysFollowTheirFlags()
    {
        // ShiftF4 is switched off in the API data, so +{F4} must leave no MAYUS line, unlike F1
        // and F7.
        var data = File.ReadAllText(Path.Combine(ApiStandIn.RepoRoot, "stubs/ZalnomexApi/data.json")).Replace("\"ShiftF4\": true", "\"ShiftF4\": false");
        using var api = new ApiStandIn(data);
        using var run = new ProgramRun("Zalnomex.VentaSmart.LectorBarras.exe");
        run.WriteConfig(api.ApiSection);
        var reader = run.StartProgram(redirectInput: true);
        Assert.True(ProgramRun.WaitFor(() => run.Log.Contains("Lector de barras iniciado.")), run.Log);

        // CLI and TRB codes lead to a client page and a worker page; NOPE99 is still a PersonCard
        // but is not found, and the empty line adds no Codigo leido entry.
        foreach (var line in new[] { "CLI1001", "TRB0007", "NOPE99", "", "8470001234567", "+{F4}", "+{F1}", "+{F7}" })
            reader.StandardInput.WriteLine(line);

        // MAYUS+F7 comes from the last input line, so once it is logged the earlier lines are
        // expected to be there too.
        Assert.True(ProgramRun.WaitFor(() => run.Log.Contains("MAYUS+F7")), run.Log);
        // Keeps only the message, which is the text after the last | of each log line.
        var lines = run.Log.Split('\n').Where(l => l.Contains("Codigo leido") || l.Contains("MAYUS")).Select(l => l.Split('|').Last().Trim()).ToArray();
        Assert.Equal(new[]
        {
            "Codigo leido: CLI1001 (PersonCard) encontrado=True http://127.0.0.1:5080/web/cm/clientes/informacion/1001/2",
            "Codigo leido: TRB0007 (PersonCard) encontrado=True http://127.0.0.1:5080/web/cm/mensajes-internos/listado-mensajes-trabajador/7",
            "Codigo leido: NOPE99 (PersonCard) encontrado=False",
            "Codigo leido: 8470001234567 (Ean13) encontrado=False",
            "MAYUS+F1: http://127.0.0.1:5080/web/cm/inicio",
            "MAYUS+F7: cerrando ventanas",
        }, lines);
    }
}
