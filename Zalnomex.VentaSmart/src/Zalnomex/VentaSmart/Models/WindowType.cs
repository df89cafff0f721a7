/*
 * Enumerates three window kinds: Main, Search and Popup.
 */
namespace Zalnomex.VentaSmart.Models;

internal enum WindowType
{
    Main,
    Search,
    Popup
}
