/*
 * Mutable form of one parsed popup log line. The analysis groups these by TraceId, orders them by
 * Datetime and branches on Op, Cn, Items and the Cfg flags.
 */
using System;

namespace Zalnomex.VentaSmart.Statistics;

class LogPopup
{
    public DateTime Datetime { get; set; }
    public string TraceId { get; set; } = string.Empty;
    public string Ve { get; set; } = string.Empty;
    public string Cn { get; set; } = string.Empty;
    public string Op { get; set; } = string.Empty;
    public int? Items { get; set; }
    public bool? CfgVs { get; set; }
    public bool? CfgVc { get; set; }

}
