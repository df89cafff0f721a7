/*
 * Carries one UI element's properties. Because it is a record, two instances are equal only when
 * all seven properties match, and only this assembly can set them.
 */
namespace Zalnomex.VentaSmart.Models;

internal record ControlElementInfo
{
    public int ControlType { get; internal set; }

    public string Name { get; internal set; }

    public string ClassName { get; internal set; }

    public string ItemType { get; internal set; }

    public string Value { get; internal set; }

    public string AutomationId { get; internal set; }

    public IntPtr NativeWindowHandle { get; internal set; }
}
