/*
 * Supplies navigation URLs for customers, worker messages, custom navigation, recommendations and
 * turns, and reports whether custom navigation is cached.
 */
namespace Zalnomex.VentaSmart.LectorBarras
{
    interface INavigationUrlProvider
    {
        string? GetUrlInformacionClientesByCodigoCliente(long codigoCliente);
        string? GetUrlMensajesTrabajadorByCodigoTrabajador(long codigoTrabajador);
        string GetUrlNavigationCustom();
        string GetUrlRecomendaciones();
        string? GetUrlTurnos();
        bool IsCachingNavegationCustom();
    }
}
