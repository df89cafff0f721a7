/*
 * Carries a found flag and a URL. NotFound gives false with an empty URL.
 */
using System.Runtime.CompilerServices;
using static System.String;

namespace Zalnomex.VentaSmart.LectorBarras;

internal record NavigationBarcodeUrl(bool Found, string Url)
{
    internal static NavigationBarcodeUrl NotFound => new NavigationBarcodeUrl(false, Empty);
}
