using System.Text.RegularExpressions;
using NLog;
using Zalnomex.VentaSmart.Services;

namespace Zalnomex.VentaSmart.Helpers;

/// <summary>
/// Ventana principal de Farmatic Farmacias: reconoce su título y escribe códigos nacionales en la
/// minuta de venta.
/// </summary>
internal static class FarmaticWindowFarmaciaHelper
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// El título coincide con el patrón configurado (Application:WindowMainPattern).
    /// </summary>
    public static bool IsTitleMainWindow(string title, string pattern)
    {
        return !string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(pattern) && Regex.IsMatch(title, pattern);
    }

    /// <summary>
    /// Escribe el código en la línea siguiente de la venta.
    /// </summary>
    public static void EscribirCodigoNacionalSiguienteLinea(IntPtr hwndMain, string codigoNacional)
    {
        Escribir(hwndMain, "{DOWN}" + codigoNacional + "{ENTER}");
    }

    /// <summary>
    /// Sustituye el código de la línea actual de la venta.
    /// </summary>
    public static void EscribirCodigoNacionalLineaActual(IntPtr hwndMain, string codigoNacional)
    {
        Escribir(hwndMain, "{HOME}+{END}" + codigoNacional + "{ENTER}");
    }

    private static void Escribir(IntPtr hwndMain, string teclas)
    {
        if (!WinUI.SetForegroundWindowWithRetry(hwndMain))
        {
            _logger.Warn($"La ventana principal [{hwndMain}] no está en primer plano para escribir");
        }

        // El código escrito por el popup no debe tomarse por un producto nuevo de la venta.
        FarmaticWindowService.IsWroteByPopup = true;
        FarmaticWindowService.SetCodigoNacionalWrote(true);
        SendKeys.SendWait(teclas);
        _logger.Debug($"escrito en venta: {teclas}");
    }
}
