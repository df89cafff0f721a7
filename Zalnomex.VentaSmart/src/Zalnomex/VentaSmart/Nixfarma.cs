using NLog;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;

namespace Zalnomex.VentaSmart;

/// <summary>
/// Startup profile for the Nixfarma point of sale: the start of the Farmatic profile without what is
/// Farmatic's own (its database baselines and window service): API connection, popup service and
/// coordinator, tray icon, instance notification and the WinForms message loop.
/// </summary>
class Nixfarma
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public const string ErpName = "Nixfarma";

    public static void Run(string[] args)
    {
        RunPerfil(ErpName);
    }

    internal static void RunPerfil(string erpName)
    {
        _logger.Info($"Run perfil {erpName}");

        ApiConnection apiConnection = ConfigurationManager.GetApiConnection();
        var zalnomexService = new ZalnomexRestService(apiConnection);

        var popupService = Farmatic.IniciarPopupService(apiConnection);
        Farmatic.RunBandeja(popupService, zalnomexService, erpName);
    }
}
