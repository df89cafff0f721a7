using NLog;

namespace Zalnomex.VentaSmart.Apps.Common;

/// <summary>
/// Registro de la venta en curso, en ventas/current hasta que la venta se cierra o se cancela, en
/// el formato que lee Statistics: una línea por evento,
/// "datetime=&lt;hora local&gt;;traceId=&lt;guid&gt;;op=&lt;op&gt;;cn=&lt;código&gt;" y, según la
/// operación, cfg_vs/cfg_vc, items o ve.
/// </summary>
public static class VentaLog
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly object _lock = new();

    internal const string VentaActualPath = "ventas/current/venta.txt";

    public static void Escribir(Guid traceId, string op, string codigoNacional, params (string Clave, object Valor)[] extras)
    {
        var linea = $"datetime={DateTime.Now:yyyy-MM-dd HH:mm:ss.fff};traceId={traceId};op={op};cn={codigoNacional}"
            + string.Concat(extras.Select(e => $";{e.Clave}={(e.Valor is bool b ? (b ? "true" : "false") : e.Valor)}"));
        lock (_lock)
        {
            File.AppendAllText(VentaActualPath, linea + Environment.NewLine);
        }
        _logger.Trace("venta: " + linea);
    }

    /// <summary>
    /// Mueve el registro a ventas/closed/VID&lt;idVenta&gt;.txt; el siguiente evento empieza uno nuevo.
    /// </summary>
    public static void CerrarVenta(int idVenta) => Mover(Path.Combine("ventas/closed", $"VID{idVenta}.txt"));

    /// <summary>
    /// Mueve el registro de una venta cancelada a ventas/canceled.
    /// </summary>
    public static void CancelarVenta() => Mover(Path.Combine("ventas/canceled", $"VENTA-{DateTime.Now:yyyyMMddHHmmssfff}.txt"));

    private static void Mover(string destino)
    {
        lock (_lock)
        {
            if (!File.Exists(VentaActualPath))
            {
                _logger.Debug($"No hay registro de venta en curso para mover a {destino}");
                return;
            }
            File.Move(VentaActualPath, destino);
        }
        _logger.Info($"Registro de venta movido a {destino}");
    }
}
