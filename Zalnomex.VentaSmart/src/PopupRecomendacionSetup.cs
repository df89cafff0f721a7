/*
 * Window handles and flags passed to the popup service, plus the scanner quick-sale switch.
 */
using System;

public class PopupRecomendacionSetup
{
    public IntPtr AppMainHandlerWnd { get; set; }
    public IntPtr VentaHandlerWnd { get; set; }
    public bool SustitutivaDisabled { get; set; }
    public bool CruzadaDisabled { get; set; }
    public bool IsVentaRapidaScanner { get; set; }
}
