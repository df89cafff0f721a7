using Gma.System.MouseKeyHook;
using NLog;
using System.Text;
using Zalnomex.LectorBarras.LectorBarras.Flags;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Helpers;
using Zalnomex.VentaSmart.LectorBarras.Configuration;
using Zalnomex.VentaSmart.LectorBarras.Extensions;
using Zalnomex.VentaSmart.Services.Zalnomex;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;

namespace Zalnomex.VentaSmart.LectorBarras;

/// <summary>
/// Listens to the keyboard: a code typed up to Enter is a scan, and a person card opens the
/// customer's or worker's page; Shift+F1/F3/F4/F7 open or close the configured pages.
/// </summary>
internal static class LectorBarras
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly StringBuilder _barcode = new();

    private static IZalnomexService _zalnomexService;
    private static INavigationUrlProvider _navigationUrlProvider;
    private static Features _features;
    private static BrowserWindows _browserCustom;
    private static BrowserWindows _browser;
    private static IKeyboardMouseEvents _globalHook;

    public static void Init()
    {
        try
        {
            _zalnomexService = new ZalnomexRestService(ConfigurationManager.GetApiConnection());
            var settings = _zalnomexService.GetInitSettings(ApplicationVersion.GetProductName().ToLower());
            var variables = ConfigurationSettings.GetVariables(settings!);
            string? Get(string key) => variables.TryGetValue(key, out var value) ? value : null;

            var appConfig = new AppConfig(Get("UrlCustom") ?? string.Empty)
            {
                ERP = Get("ERP"),
                UrlTurnos = Get("UrlTurnos"),
                MostradorCustom = Get("MostradorCustom"),
                MostradorTurnos = Get("MostradorTurnos"),
                ShiftF1 = Get("ShiftF1"),
                ShiftF3 = Get("ShiftF3"),
                ShiftF4 = Get("ShiftF4"),
                ShiftF7 = Get("ShiftF7")
            };
            _features = CreateFeatures(appConfig);
            _logger.Info($"ERP={appConfig.ERP} {_features}");
            _navigationUrlProvider = new NavigationUrlProvider(NavigationConfig.CreateFromApplicationConfig(appConfig));

            _browserCustom = new BrowserWindows();
            _browser = new BrowserWindows();

            _globalHook = Hook.GlobalEvents();
            _globalHook.KeyPress += GlobalHook_KeyPress;
            _globalHook.KeyDown += GlobalHook_KeyDown;
            _logger.Info("Lector de barras iniciado.");
        }
        catch (Exception ex)
        {
            _logger.Error(ex.GetRecursiveErrorMessage());
            throw;
        }
    }

    /// <summary>
    /// A flag is on unless its value is "false"; with no value at all every flag is on.
    /// </summary>
    internal static Features CreateFeatures(AppConfig appConfig)
    {
        if (new[] { appConfig.ShiftF1, appConfig.ShiftF3, appConfig.ShiftF4, appConfig.ShiftF7 }.All(string.IsNullOrWhiteSpace))
        {
            return Features.Default;
        }

        static bool IsOn(string? value) => !string.Equals(value?.Trim(), "false", StringComparison.OrdinalIgnoreCase);

        return new Features
        {
            ShiftF1 = IsOn(appConfig.ShiftF1),
            ShiftF3 = IsOn(appConfig.ShiftF3),
            ShiftF4 = IsOn(appConfig.ShiftF4),
            ShiftF7 = IsOn(appConfig.ShiftF7)
        };
    }

    internal static BarcodeInfo GetBarcodeInfo(string barcode)
    {
        if (QrAnalyzerSpain.TryParseSpain(barcode, out _))
            return new BarcodeInfo(BarcodeType.QR, barcode);
        if (barcode.Length == 13 && barcode.All(char.IsDigit))
            return new BarcodeInfo(BarcodeType.Ean13, barcode);
        // 7 digits: the Portuguese product number.
        if (barcode.Length == 7 && barcode.All(char.IsDigit))
            return new BarcodeInfo(BarcodeType.Code39Portugal, barcode);
        return new BarcodeInfo(BarcodeType.PersonCard, barcode);
    }

    /// <summary>
    /// Only a person card maps to a page: the customer's when a customer has that card, otherwise
    /// the worker's.
    /// </summary>
    internal static NavigationBarcodeUrl GetNavigationBarcodeUrl(BarcodeInfo barcodeInfo)
    {
        if (barcodeInfo.Type != BarcodeType.PersonCard)
            return NavigationBarcodeUrl.NotFound;

        var codigoCliente = _zalnomexService.GetCodigoClienteByNumeroTarjeta(barcodeInfo.Barcode);
        if (codigoCliente != null)
            return new NavigationBarcodeUrl(true, _navigationUrlProvider.GetUrlInformacionClientesByCodigoCliente(codigoCliente.Value)!);

        var idTrabajador = _zalnomexService.GetIdTrabajadorByNumeroTarjeta(barcodeInfo.Barcode);
        if (idTrabajador != null)
            return new NavigationBarcodeUrl(true, _navigationUrlProvider.GetUrlMensajesTrabajadorByCodigoTrabajador(idTrabajador.Value)!);

        return NavigationBarcodeUrl.NotFound;
    }

    private static void GlobalHook_KeyPress(object? sender, KeyPressEventArgs e)
    {
        if (e.KeyChar != '\r')
        {
            if (!char.IsControl(e.KeyChar))
                _barcode.Append(e.KeyChar);
            return;
        }

        var barcode = _barcode.ToString().Trim();
        _barcode.Clear();
        if (barcode.Length == 0)
            return;

        try
        {
            var barcodeInfo = GetBarcodeInfo(barcode);
            var navigation = GetNavigationBarcodeUrl(barcodeInfo);
            _logger.Info($"Codigo leido: {barcodeInfo.Barcode} ({barcodeInfo.Type}) encontrado={navigation.Found} {navigation.Url}");
            if (navigation.Found)
            {
                WindowBrowserHandler.OpenWindowBrowser(_browser, navigation.Url, _browserCustom);
            }
        }
        catch (Exception ex)
        {
            _logger.Error(ex.GetRecursiveErrorMessage());
        }
    }

    private static void GlobalHook_KeyDown(object? sender, KeyEventArgs e)
    {
        if (!e.Shift)
            return;

        var caching = _navigationUrlProvider.IsCachingNavegationCustom();
        switch (e.KeyCode)
        {
            case Keys.F1 when _features.ShiftF1:
                _logger.Info("MAYUS+F1: " + _navigationUrlProvider.GetUrlNavigationCustom());
                WindowBrowserHandler.OpenWindowBrowser(_browserCustom, _navigationUrlProvider.GetUrlNavigationCustom(), _browser, refresh: !caching);
                break;
            case Keys.F3 when _features.ShiftF3 && !string.IsNullOrEmpty(_navigationUrlProvider.GetUrlTurnos()):
                _logger.Info("MAYUS+F3: " + _navigationUrlProvider.GetUrlTurnos());
                WindowBrowserHandler.OpenWindowBrowser(_browser, _navigationUrlProvider.GetUrlTurnos()!, _browserCustom);
                break;
            case Keys.F4 when _features.ShiftF4:
                _logger.Info("MAYUS+F4: " + _navigationUrlProvider.GetUrlRecomendaciones());
                WindowBrowserHandler.OpenWindowBrowser(_browser, _navigationUrlProvider.GetUrlRecomendaciones(), _browserCustom);
                break;
            case Keys.F7 when _features.ShiftF7:
                _logger.Info("MAYUS+F7: cerrando ventanas");
                WindowBrowserHandler.CloseWindowBrowser(_browserCustom, caching);
                WindowBrowserHandler.CloseWindowBrowser(_browser);
                break;
        }
    }
}
