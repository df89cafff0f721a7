/*
 * Mutable holder of three text values about a window; as a class, instances compare by reference.
 */
namespace Zalnomex.VentaSmart.Models;

internal class WindowInfo
{
    public string Title { get; set; }

    public string FocusedControlTitle { get; set; }

    public string ControlUnderCursorTitle { get; set; }
}
