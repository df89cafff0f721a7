using System;

namespace Zalnomex.VentaSmart.LectorBarras;
public class AppConfig
{
    public string ERP { get; init; }

    public string UrlCustom { get; init; }
    public string UrlTurnos { get; init; }
    public string MostradorCustom { get; init; }
    public string MostradorTurnos { get; init; }

    public string ShiftF1 { get; init; }
    public string ShiftF3 { get; init; }
    public string ShiftF4{ get; init; }
    public string ShiftF7 { get; init; }

    public AppConfig(string customUrl)
    {
        // "cm/" must appear after the first character, or construction fails.
        if (customUrl.IndexOf("cm/") <= 0)
        {
            throw new Exception($"{nameof(customUrl)}=\"{customUrl}\" no contiene 'cm/'");
        }
        UrlCustom = customUrl;
    }

    public string GetGlobalUrl()
    {
        return UrlCustom.Substring(0, UrlCustom.IndexOf("cm/") + 3);
    }
}
