/*
 * Builds navigation URLs from the configuration passed in at construction. It either puts a
 * numeric code into a URL template or returns configured URLs unchanged.
 */
namespace Zalnomex.VentaSmart.LectorBarras;

internal class NavigationUrlProvider : INavigationUrlProvider
{
    private readonly NavigationConfig _navigationConfig;

    public NavigationUrlProvider(NavigationConfig navigationConfig)
    {
        _navigationConfig = navigationConfig;
    }

    public string GetUrlInformacionClientesByCodigoCliente(long codigoCliente)
    {
        // Every {{codigo}} in the template is replaced by the number, so .../cliente/{{codigo}}
        // with 42 gives .../cliente/42. A null template throws here, since the ! only silences the
        // compiler.
        return _navigationConfig.UrlInformacionClientes!.Replace("{{codigo}}", $"{codigoCliente}");
    }

    public string GetUrlMensajesTrabajadorByCodigoTrabajador(long codigoTrabajador)
    {
        return _navigationConfig.UrlMensajesTrabajador!.Replace("{{codigo}}", $"{codigoTrabajador}");
    }

    public string GetUrlNavigationCustom()
    {
        // Returned as configured with no substitution. A null setting comes back as null.
        return _navigationConfig.UrlNavigationCustom!;
    }

    public bool IsCachingNavegationCustom() => _navigationConfig.CachingNavigationCustom;

    public string GetUrlRecomendaciones() => _navigationConfig.UrlRecomendaciones!;

    public string GetUrlTurnos() => _navigationConfig.UrlTurnos!;
}
