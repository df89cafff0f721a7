/*
 * Builds the navigation URLs from an AppConfig in one static factory: the global URL prefixes the
 * recommendations, client-information and staff-message pages, while the queue URL comes from its
 * own setting.
 */
using Microsoft.Extensions.Configuration;
using System.Runtime.CompilerServices;
using static System.String;

namespace Zalnomex.VentaSmart.LectorBarras;

public record NavigationConfig
{
    public string? UrlInformacionClientes { get; init; }

    public string? UrlMensajesTrabajador { get; init; }

    public bool CachingNavigationCustom { get; init; }

    public string? UrlNavigationCustom { get; init; }

    public string? UrlRecomendaciones { get; init; }

    public string? UrlTurnos { get; init; }

    public static NavigationConfig CreateFromApplicationConfig(AppConfig appConfig)
    {
        var globalUrl = appConfig.GetGlobalUrl();
        // Counter for the custom page defaults to "1"; the queue counter defaults to empty.
        var mostradorCustom = !IsNullOrWhiteSpace(appConfig.MostradorCustom) ? appConfig.MostradorCustom : "1";
        var mostradorTurnos = !IsNullOrWhiteSpace(appConfig.MostradorTurnos) ? appConfig.MostradorTurnos : "";

        var urlTurnosRaw = appConfig.UrlTurnos;
        var urlTurnosTrim = !string.IsNullOrWhiteSpace(urlTurnosRaw) ? urlTurnosRaw.TrimEnd('/') : "";
        // Only a non-empty queue URL gets the counter appended, so "base/turnos/" with counter "3"
        // gives "base/turnos/3", and with no counter set it ends in "base/turnos/".
        var urlTurnosFinal = urlTurnosTrim.Length > 0 ? $"{urlTurnosTrim}/{mostradorTurnos}" : urlTurnosTrim;

        // In these interpolated strings each "{{{{" yields "{{", so the client and staff URLs keep
        // the literal placeholder "{{codigo}}"; globalUrl is inserted with no separator added.
        return new NavigationConfig
        {
            CachingNavigationCustom = true,
            UrlNavigationCustom = appConfig.UrlCustom,
            UrlRecomendaciones = $"{globalUrl}recomendaciones/direct/no",
            UrlTurnos = urlTurnosFinal,
            UrlInformacionClientes = $"{globalUrl}clientes/informacion/{{{{codigo}}}}/{mostradorCustom}",
            UrlMensajesTrabajador = $"{globalUrl}mensajes-internos/listado-mensajes-trabajador/{{{{codigo}}}}"
        };
    }
}
