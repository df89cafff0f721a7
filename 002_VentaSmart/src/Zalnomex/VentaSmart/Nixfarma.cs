using NLog;
using Zalnomex.VentaSmart.Components;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Services.Imp;
using Zalnomex.VentaSmart.Services.Zalnomex.Rest;
using Zalnomex.VentaSmart.Version;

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

        BrowserManager.Instance.Initialize();
        _logger.Info("BrowserManager inicializado en hilo STA");

        var popupService = new WebView2PopupService(apiConnection.PopupUrl, apiConnection.ApiUrl, apiConnection.Token);
        if (SynchronizationContext.Current == null)
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            _logger.Info("WindowsFormsSynchronizationContext instalado manualmente (pre Application.Run)");
        }
        popupService.Initialize(SynchronizationContext.Current);
        PopupCoordinator.Inicializar(popupService);

        var notifyIcon = new NotifyIcon();
        notifyIcon.ContextMenuStrip = Farmatic.GetMenuContextual(popupService);
        notifyIcon.Icon = new Icon("icono-asistente-fondo.ico");
        notifyIcon.Visible = true;

        _ = Task.Run(() =>
        {
            try
            {
                zalnomexService.NotifiyCurrentApplication(ApplicationInstanceInfo.GetForERP(erpName));
            }
            catch (Exception ex)
            {
                _logger.Warn<Exception>("no se pudo notificar el incio de ejecución de la app: {ex}", ex);
            }
        });

        _logger.Info("Iniciando Application.Run() - bucle de mensajes WinForms");
        System.Windows.Forms.Application.Run();
        _logger.Warn("Application.Run() ha terminado - el bucle de mensajes WinForms se cerró");

        notifyIcon.Dispose();
    }
}
