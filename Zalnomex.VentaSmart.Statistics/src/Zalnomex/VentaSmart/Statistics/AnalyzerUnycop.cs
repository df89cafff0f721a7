/*
 * Checks each recommendation operation recorded for a sale against its popup log records and
 * against the product codes actually registered in the sales database, and produces one or more
 * outcome rows per operation. AnalyzeCustom first resolves the station number, which is cached
 * after the first successful read. It then loads the sale lines with retries and indexes them by
 * six-digit code in line order. Next it groups the parsed logs by trace id, cuts each trace into a
 * first and a second popup segment, and classifies each segment in AnalizePopupGroup. The per-code
 * line index is shared by all operations of one call, and every matched line is removed from it,
 * so a sale line is attributed to at most one outcome.
 */
using Microsoft.Data.SqlClient;
using NLog;
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Linq;
using System.Threading;
using System.Transactions;
using static Zalnomex.VentaSmart.Statistics.Analyzer;

namespace Zalnomex.VentaSmart.Statistics;

class AnalyzerUnycop
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Sales database connection string. It starts empty and must be set through
    /// SetConnectionStringVentas before any read; otherwise opening the connection fails and, after
    /// the retries, AnalyzeCustom returns an empty list.
    /// </summary>
    private static string _connectionString = string.Empty;
    /// <summary>
    /// Read-only ACE OLE DB connection to a separate Access database, used only to look up the
    /// station number.
    /// </summary>
    private static string _connectionStringCurVenta = @"Provider=Microsoft.ACE.OLEDB.12.0;Data Source=C:\FarmaWin\Datos\CurVenta.accdb;Jet OLEDB:Database Password=<DB_PASSWORD>;Mode=Read;";
    /// <summary>
    /// Station number cache, filled by the first successful lookup and kept for the life of the
    /// process. A failed lookup leaves it null, so the next call queries again.
    /// </summary>
    private static int? _puestoNumero = null;

    internal static void SetConnectionStringVentas(string connectionString)
    {
        _connectionString = connectionString;
    }
    private static int GetPuestoNumero()
    {
        try
        {
            return _puestoNumero ??= GetPuestoNumeroFromDB();
        }
        catch (Exception ex)
        {
            _logger.Error($"Error al obtener el número de puesto: {ex.Message}");
            throw;
        }
    }

    /// <summary>
    /// Each tuple is one outcome. id is the operation's TraceId. motivo tags where the outcome was
    /// decided: "x" when no popup analysis ran, otherwise "fsN", "pN", "pN_vs" or "pN_vc". linia is
    /// the matched sale line number, or 0. concern is the product code the outcome is about, and
    /// description holds one or more AnalyzeError names joined by commas.
    /// </summary>
    internal static List<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)> AnalyzeCustom(string ventaId, string[] logs, RecomendacionVentaStatistics statistics)
    {
        try
        {
            var puestoNumero = GetPuestoNumero();
            var allCodigosOperaciones = new HashSet<string>();
            // Collects every code an operation can refer to (origin, substitute and cross-sell),
            // so that only sale lines for those products are kept; null or empty codes are dropped
            // next.
            statistics.Operaciones.ForEach(x =>
            {
                allCodigosOperaciones.Add(x.MedicamentoOrigen);
                allCodigosOperaciones.Add(x.MedicamentoSustitutiva);
                allCodigosOperaciones.Add(x.MedicamentoCruzada);
            });
            allCodigosOperaciones.RemoveWhere(string.IsNullOrEmpty);
            // Builds a map from code to that code's sale lines, ordered by line number. int.Parse
            // throws on a non-numeric ventaId, which lands in the catch and yields an empty list.
            // Example: lines (1,"001234"), (2,"005678") and (3,"001234") give "001234" -> [1,3]
            // and "005678" -> [2].
            var lineasVentaConcernAgrupedCodigo =
                TryReadChangesFromDatabase(int.Parse(ventaId), puestoNumero)
                    .Where(l => allCodigosOperaciones.Contains(l.Item2))
                    .OrderBy(l => l.Item1)
                    .ToList()
                    .GroupBy(concern => concern.Item2)
                    .Select(group => new
                    {
                        Codigo = group.Key,
                        Lineas = group.OrderBy(x => x.Item1)
                    }).ToDictionary(x => x.Codigo, x => x.Lineas);
            // Shared by every Analyzer.ParseLog call in this analysis.
            Dictionary<string, (bool cfgVs, bool cfgVc)> configuraciones = new Dictionary<string, (bool cfgVs, bool cfgVc)>();


            // Unparseable lines come back as null records and are dropped. The rest are grouped by
            // TraceId, and each group is sorted by timestamp so that the segment scans below see
            // events in time order.
            var logsPopupAgrupedTrace = logs
                .Select(log => Analyzer.ParseLog(log, configuraciones))
                .Where(record => record != null)
                .ToArray()
                .GroupBy(x => x.TraceId)
                .ToDictionary(
                    x => x.Key,
                    x => x.OrderBy(p => p.Datetime).ToArray()
                );

            var results = new List<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)>();

            foreach (var operacion in statistics.Operaciones)
            {
                if (!logsPopupAgrupedTrace.TryGetValue(operacion.TraceId, out var currentLogsPopup))
                {
                    results.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, AnalyzeError.MISSING.ToString()));
                    continue;
                }
                // The configuration is the first "cfg" record whose Cn equals the origin code; its
                // CfgVs and CfgVc flags drive the empty-popup check.
                var configPopup = currentLogsPopup.FirstOrDefault(x => x.Op == "cfg" && x.Cn == operacion.MedicamentoOrigen);
                var firstPopupLogs = GetFirstPopupLogs(currentLogsPopup);
                var secondPopupLogs = GetSecondPopupLogs(currentLogsPopup);

                // Without that configuration, or without a first-popup segment, nothing can be
                // classified, so a single CONFLICT_POPUP_CN_ANALYSIS row is emitted.
                if (configPopup == null || firstPopupLogs.Count == 0)
                {
                    results.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, AnalyzeError.CONFLICT_POPUP_CN_ANALYSIS.ToString()));
                    continue;
                }

                results.AddRange(AnalizeFirstPopupGroup(operacion, configPopup, firstPopupLogs, lineasVentaConcernAgrupedCodigo));
                // Both popups use the same line index, so a line claimed by the first popup is no
                // longer available to the second.
                if (secondPopupLogs.Count > 0)
                {
                    results.AddRange(AnalizeSecondPopupGroup(operacion, configPopup, secondPopupLogs, lineasVentaConcernAgrupedCodigo));
                }
            }           
            return results;
        }
        catch (Exception ex)
        {
            _logger.Error($"Error al procesar líneas de ventas unycop: {ex.Message}");
            // Any exception, including exhausted database retries, discards the results gathered
            // so far.
            return new();
        }
    }

    /// <summary>
    /// Analyses the first popup segment; the tag "1" shows up in motivo as p1, p1_vs, p1_vc or fs1.
    /// </summary>
    private static IEnumerable<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)> AnalizeFirstPopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int, string)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(operacion, configPopup, popupLogs, lineasVentaConcernAgrupedCodigo, "1");
    }

    /// <summary>
    /// Same analysis for the second popup segment, tagged "2".
    /// </summary>
    private static IEnumerable<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)> AnalizeSecondPopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int, string)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(operacion, configPopup, popupLogs, lineasVentaConcernAgrupedCodigo, "2");
    }

    /// <summary>
    /// Order of checks: a missing "fs" record adds MISSING_SUSTITUTIVA_RESPONSE but does not stop
    /// the analysis; an empty substitute-only popup returns early; then the segment is classified
    /// as no choice, a "vs" choice or a "vc" choice. At most one sale line is claimed from the
    /// shared index.
    /// </summary>
    private static IEnumerable<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)> AnalizePopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int, string)>> lineasVentaConcernAgrupedCodigo,
        string popupNumberTag)
    {
        var descriptionPopup = "p" + popupNumberTag;
        var results = new List<(string id, string medicamentoOrigen, string motivo, int linia, string concern, string description)>();
        var fsLog = popupLogs.FirstOrDefault(x => x.Op == "fs");
        if (fsLog == null)
        {
            results.Add((operacion.TraceId, operacion.MedicamentoOrigen, "fs" + popupNumberTag, 0, operacion.MedicamentoOrigen, AnalyzeError.MISSING_SUSTITUTIVA_RESPONSE.ToString()));
        }
        // Substitutes enabled, cross-sell disabled and an "fs" record with zero items means an
        // empty popup was shown. When fsLog is null, fsLog?.Items is null, so this test is false
        // and the analysis continues.
        if (configPopup.CfgVs == true && configPopup.CfgVc == false && fsLog?.Items == 0)
        {
            results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup, 0, operacion.MedicamentoOrigen, AnalyzeError.SHOW_EMPTY_POPUP.ToString()));
            return results;
        }
        else
        {
            var vsLog = popupLogs.FirstOrDefault(x => x.Op == "vs");
            var vcLog = popupLogs.FirstOrDefault(x => x.Op == "vc");
            // Neither "vs" nor "vc" was recorded, so the popup was closed without a choice. If an
            // unclaimed sale line for the origin code exists, the first one is reported and
            // claimed; otherwise the origin is also reported as removed.
            if (vsLog == null && vcLog == null)
            {
                if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoOrigen) &&
                    lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Any())
                {
                    var firstMatch = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].First();
                    results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup, firstMatch.Item1, operacion.MedicamentoOrigen, AnalyzeError.POPUP_CLOSED_MANUALY.ToString()));
                    // Replaces the group with the remaining lines so that the next lookup of this
                    // code gets the next line; for example, [1,3] becomes [3].
                    lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Skip(1).OrderBy(x => x.Item1);
                }
                else
                {
                    results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup, 0, operacion.MedicamentoOrigen, AnalyzeError.POPUP_CLOSED_MANUALY.ToString() + "," + AnalyzeError.ORIGIN_CN_REMOVED_MANUALY.ToString()));
                }
                return results;
            }
            else if (vsLog != null &&
                    lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoSustitutiva) &&
                    lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Any())
            {
                // A "vs" choice with an unclaimed substitute line reports that line, with the
                // substitute code as concern.
                var firstMatch = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].First();
                results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup + "_vs", firstMatch.Item1, operacion.MedicamentoSustitutiva, AnalyzeError.SUSTITUTIVA_REGISTERED_IN_SALE.ToString()));
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Skip(1).OrderBy(x => x.Item1);
            }
            else if (vsLog != null)
            {
                // A "vs" choice whose substitute has no unclaimed sale line left.
                results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup + "_vs", 0, operacion.MedicamentoSustitutiva, AnalyzeError.SUSTITUTIVA_FAIL_NOT_REGISTERED_IN_SALE.ToString()));
            }
            else if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoCruzada) &&
                    lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Any())
            {
                // Here vsLog is null and vcLog is not, because the case with neither returned
                // above; the first unclaimed cross-sell line is reported and claimed.
                var firstMatch = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].First();
                results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup + "_vc", firstMatch.Item1, operacion.MedicamentoCruzada, AnalyzeError.CRUZADA_REGISTERED_IN_SALE.ToString()));
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Skip(1).OrderBy(x => x.Item1);
            }
            else
            {
                results.Add((operacion.TraceId, operacion.MedicamentoOrigen, descriptionPopup + "_vc", 0, operacion.MedicamentoCruzada, AnalyzeError.CRUZADA_FAIL_NOT_REGISTERED_IN_SALE.ToString()));
            }

            return results;
        }
    }

    // Métodos de análisis
    private static List<LogPopup> GetFirstPopupLogs(LogPopup[] currentLogsPopup)
    {
        // Collects from the first "p1" record up to, but not including, the first "p2" or "vf".
        // Records before "p1" are ignored, and a "p2" or "vf" before any "p1" gives an empty list.
        // Example: cfg, p1, fs, vs, p2, fs, vc, vf yields p1, fs, vs.
        var results = new List<LogPopup>();
        bool isInGroup = false;

        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p1")
            {
                results.Add(log);
                isInGroup = true;
            }
            else if (log.Op == "p2" || log.Op == "vf")
            {
                break;
            }
            else if (isInGroup)
            {
                results.Add(log);
            }
        }

        return results;
    }

    private static List<LogPopup> GetSecondPopupLogs(LogPopup[] currentLogsPopup)
    {
        // Collects from the first "p2" up to, but not including, "vf", skipping everything before
        // "p2". For the same example it yields p2, fs, vc; without a "p2" it is empty.
        var results = new List<LogPopup>();
        bool isInGroup = false;

        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p2")
            {
                results.Add(log);
                isInGroup = true;
            }
            else if (log.Op == "vf")
            {
                break;
            }
            else if (isInGroup)
            {
                results.Add(log);
            }
        }

        return results;
    }

    // añadido para dar poder tratar el timeout al querry y hacer reintentos

    private static List<(int, string)> TryReadChangesFromDatabase(int ventaId, int puestoNumero, int maxRetries = 3)
    {
        // Makes up to maxRetries attempts and pauses one second after each failure, including the
        // last. With the default of 3, a persistent failure costs about three seconds before the
        // final exception, and a maxRetries of 0 or less throws without trying.
        int retryCount = 0;

        while (retryCount < maxRetries)
        {
            try
            {
                return ReadChangesFromDatabase(ventaId, puestoNumero);
            }
            catch (Exception dbEx)
            {
                _logger.Warn($"Error al leer cambios de la base de datos para ventaId {ventaId}: {dbEx.Message}. Intento {retryCount + 1} de {maxRetries}");
                retryCount++;

                Thread.Sleep(1000);
            }
        }

        // AnalyzeCustom catches this exception and returns an empty list.
        throw new Exception($"No se pudo leer cambios de la base de datos para ventaId {ventaId} después de {maxRetries} intentos");
    }

    private static List<(int, string)> ReadChangesFromDatabase(int ventaId, int puestoNumero)
    {
        var ventaIdsToQuery = new List<int>();
        var changes = new List<(int, string)>();

        try
        {
            using OleDbConnection connVentas = new OleDbConnection(_connectionString);
            connVentas.Open();

            // Takes the station's two newest sales by ID_Venta; the second is used only if it
            // belongs to the same checkout, as tested below.
            string queryIdVentas = $@"
                    SELECT TOP 2 Empresa_ID, ID_Venta, Fecha
                    FROM Ventas
                    WHERE NPuesto = {puestoNumero}
                    ORDER BY ID_Venta DESC;";

            var ventaDatas = new List<(int Empresa_ID, int ID_Venta, DateTime? Fecha)>();

            using (OleDbCommand cmd = new OleDbCommand(queryIdVentas, connVentas))
            {
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int Empresa_ID = Convert.ToInt32(reader["Empresa_ID"]);
                        int ID_Venta = Convert.ToInt32(reader["ID_Venta"]);
                        DateTime? Fecha = reader["Fecha"] == DBNull.Value ? null : Convert.ToDateTime(reader["Fecha"]);
                        ventaDatas.Add((Empresa_ID, ID_Venta, Fecha));
                    }
                }
            }

            // Finding no sales is not an error: the empty list simply means no line can match
            // later.
            if (ventaDatas.Count == 0)
            {
                _logger.Warn($"No se encontraron ventas para el puesto {puestoNumero}");
                return changes;
            }


            ventaIdsToQuery.Add(ventaDatas[0].ID_Venta);
            // The previous sale is added only when it has a different Empresa_ID, exactly the
            // preceding ID and the same Fecha; two null Fecha values also compare equal. Example:
            // (1, 501, t) and (2, 500, t) query IDs 501 and 500, while 499 instead of 500 reads
            // only 501.
            if (
                ventaDatas.Count == 2 &&
                ventaDatas[0].Empresa_ID != ventaDatas[1].Empresa_ID &&
                ventaDatas[0].ID_Venta - ventaDatas[1].ID_Venta == 1 &&
                ventaDatas[0].Fecha == ventaDatas[1].Fecha
            )
            {
                ventaIdsToQuery.Add(ventaDatas[1].ID_Venta);
            }

            string queryChanges = $@"
                    SELECT ID_Farmaco
                    FROM Lineas_Venta
                    WHERE ID_Venta IN ({string.Join(',', ventaIdsToQuery)});";


            // Lines are numbered from 1 in the order the reader returns rows, continuing across
            // both sales when two are queried.
            int lineia = 0;
            using (OleDbCommand cmd = new OleDbCommand(queryChanges, connVentas))
            {
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        lineia++;
                        int Codigo = Convert.ToInt32(reader["ID_Farmaco"]);
                        // Codes are zero-padded to six digits so they compare with the operation
                        // codes, e.g. 1234 becomes "001234"; longer values stay unchanged.
                        string fCodigo = $"{Codigo}".PadLeft(6, '0');
                        changes.Add((lineia, fCodigo));
                    }
                }
            }
            return changes;
        }
        catch (Exception ex)
        {
            // The error is logged and rethrown so that the retry wrapper counts the attempt.
            _logger.Error($"error db: {ex.Message}");
            throw;
        }
    }
    /// <summary>
    /// Reads NPuesto from the newest Ventas row of the separate read-only database. A null NPuesto
    /// or an empty table throws, and both errors are logged and rethrown, so GetPuestoNumero caches
    /// nothing.
    /// </summary>
    private static int GetPuestoNumeroFromDB()
    {
        using OleDbConnection connVentas = new OleDbConnection(_connectionStringCurVenta);
        try
        {
            connVentas.Open();

            string queryNumPuesto = $@"
                    SELECT TOP 1 NPuesto FROM Ventas
                    ORDER BY IdVenta DESC;";

            using (OleDbCommand cmd = new OleDbCommand(queryNumPuesto, connVentas))
            {
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        int? num_puesto = reader["NPuesto"] == DBNull.Value ? null : Convert.ToInt32(reader["NPuesto"]);
                        if (num_puesto is not null)
                        {
                            return num_puesto.Value;
                        }
                        else
                        {
                            throw new Exception($"no se pudo obtener el número de puesto el campo NPuesto='{num_puesto}'");

                        }
                    }
                }
                throw new Exception("no se pudo obtener el número de puesto sin resultados de la tabla Local'");

            }
        }
        catch (Exception ex)
        {
            _logger.Error("no se puedo leer de la bbdd: " + ex.Message);
            throw;
        }

    }
}
