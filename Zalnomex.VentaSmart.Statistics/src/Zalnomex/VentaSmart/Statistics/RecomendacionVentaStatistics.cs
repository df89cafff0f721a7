namespace Zalnomex.VentaSmart.Statistics;

/// <summary>
/// What one closed sale's popup log says: the sale header (the vf line) and one operation per
/// popup traceId. LogSource carries the raw log, followed by the custom ERP analysis lines.
/// </summary>
class RecomendacionVentaStatistics
{
    public string IdVenta { get; set; } = string.Empty;
    public string TraceId { get; set; } = string.Empty;
    public DateTime Fecha { get; set; }
    public string Vendedor { get; set; } = string.Empty;
    public List<Operacion> Operaciones { get; set; } = new();
    public string LogSource { get; set; } = string.Empty;

    public class Operacion
    {
        public string TraceId { get; set; } = string.Empty;
        public string MedicamentoOrigen { get; set; } = string.Empty;
        public string MedicamentoSustitutiva { get; set; } = string.Empty;
        public string MedicamentoCruzada { get; set; } = string.Empty;
        public bool SustitutivaConfigurada { get; set; }
        public bool CruzadaConfigurada { get; set; }
    }
}
