using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Microsoft.Data.SqlClient;
using NLog;

class AnalyzerFarmatic
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Stays empty until SetConnectionString is called, and opening a connection with it fails
    /// before then.
    /// </summary>
    private static string _connectionString = string.Empty;

    internal static void SetConnectionString(string connectionString)
    {
        _connectionString = connectionString;
    }

    internal static string? _puestoNombre = null;
    /// <summary>
    /// The machine name is read once and cached, and can be preset through _puestoNombre.
    /// </summary>
    private static string GetPuestoNonmbre()
    {
        if (_puestoNombre == null)
            _puestoNombre = Environment.MachineName;

        return _puestoNombre;
    }

    internal static List<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)> AnalyzeCustom(string ventaId, string[] logs, RecomendacionVentaStatistics statistics)
    {
        // Get codes from Linea Venta
        try
        {
            var puestoNombre = GetPuestoNonmbre();

            var allCodigosOperaciones = new HashSet<string>();
            statistics.Operaciones.ForEach(x =>
            {
                allCodigosOperaciones.Add(x.MedicamentoOrigen);
                allCodigosOperaciones.Add(x.MedicamentoSustitutiva);
                allCodigosOperaciones.Add(x.MedicamentoCruzada);
            });
            // Remover valores vacíos o nulos
            allCodigosOperaciones.RemoveWhere(string.IsNullOrEmpty);

            // The rows come from the newest sales of this machine (puestoNombre); the parsed
            // ventaId only reaches the log messages. A non-numeric ventaId throws here, and the
            // catch below turns that into an empty result.
            var lineasVentaConcernAgrupedCodigo = TryReadChangesFromDatabase(int.Parse(ventaId), puestoNombre)
                .Where(l => allCodigosOperaciones.Contains(l.Codigo)) // filter before group
                .OrderBy(l => l.IdNLinea)
                .ToList()
                .GroupBy(concern => concern.Codigo) // cada código puede aparecer una o varias veces
                .Select(group => new
                {
                    Codigo = group.Key,
                    Lineas = group.OrderBy(x => x.IdNLinea)
                })
            .ToDictionary(x => x.Codigo, x => x.Lineas);

            // Confs de los popups. (configVs y configVc)
            var configuraciones = new Dictionary<string, (bool configVs, bool configVc)>();

            // Este tipo de log, no tiene configs, solo "op" con la operacion por codigo
            // {cf:fs,tp:op,cn:8414212}

            var logsAgrupedByTraceId = logs
                .Select(log =>
                {
                    // ParseLog can fill configuraciones while parsing and returns null for lines
                    // it does not accept. Those are filtered out next.
                    return Analyzer.ParseLog(log, configuraciones);
                })
                .Where(record => record != null)
                .ToArray() // obtengo logs parseados antes de agruparlos (con las configs).
                .GroupBy(x => x.TraceId)
                .ToDictionary(
                    x => x.Key,
                    x => x.OrderBy(p => p.Datetime).ToArray()
                );

            var result = new List<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)>();

            foreach (var operacion in statistics.Operaciones)
            {
                // No logs for this trace means the popup leaves no trace to compare.
                if (!logsAgrupedByTraceId.TryGetValue(operacion.TraceId, out var currentLogsPopup))
                {
                    result.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, $"MISSING"));
                    continue;
                }

                // The cfg log matched to the origin code carries both view flags. Without it, or
                // without popup 1 logs, the operation gets a conflict row instead.
                var configPopup = currentLogsPopup.FirstOrDefault(x => x.Op == "cfg" && x.Cn == operacion.MedicamentoOrigen);

                // Both windows are cut from the same time-ordered logs of one trace.
                var popupLogs = GetFirstPopupLogs(currentLogsPopup);
                var popupLogs2 = GetSecondPopupLogs(currentLogsPopup);
                if (configPopup == null || popupLogs.Count == 0)
                {
                    result.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, $"CONFLICT_POPUP_CN_ANALYSIS"));
                    continue;
                }

                result.AddRange(AnalizeFirstPopupGroup(operacion, configPopup, popupLogs, lineasVentaConcernAgrupedCodigo));
                if (popupLogs2.Count > 0)
                {
                    result.AddRange(AnalizeSecondPopupGroup(operacion, configPopup, popupLogs2, lineasVentaConcernAgrupedCodigo));
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            // Any failure yields an empty list, so callers cannot tell an error from a sale with
            // no operations.
            _logger.Error("Error al procesar líneas de ventas de farmatic: " + ex.Message);
            return new List<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)>();
        }
    }

    private static IEnumerable<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)> AnalizeFirstPopupGroup(RecomendacionVentaStatistics.Operacion operacion, LogPopup configPopup, List<LogPopup> popupLogs, Dictionary<string, IOrderedEnumerable<(int IdNLinea, string Codigo)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(operacion, configPopup, popupLogs, lineasVentaConcernAgrupedCodigo, "1");
    }

    private static IEnumerable<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)> AnalizeSecondPopupGroup(RecomendacionVentaStatistics.Operacion operacion, LogPopup configPopup, List<LogPopup> popupLogs, Dictionary<string, IOrderedEnumerable<(int IdNLinea, string Codigo)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(operacion, configPopup, popupLogs, lineasVentaConcernAgrupedCodigo, "2");
    }

    private static IEnumerable<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)> AnalizePopupGroup(RecomendacionVentaStatistics.Operacion operacion, LogPopup configPopup, List<LogPopup> popupLogs, Dictionary<string, IOrderedEnumerable<(int IdNLinea, string Codigo)>> lineasVentaConcernAgrupedCodigo, string popupNumberTag)
    {
        // Check tags become p1 or p2, with _vs or _vc added for the chosen product.
        var p = "p" + popupNumberTag;
        var result = new List<(string traceId, string cn_origen, string op, int idNLinea, string cn, string result)>();
        var fs = popupLogs.FirstOrDefault(x => x.Op == "fs");
        if (fs == null)
        {
            result.Add((operacion.TraceId, operacion.MedicamentoOrigen, "fs" + popupNumberTag, 0, operacion.MedicamentoOrigen, $"MISSING_SUSTITUTIVA_RESPONSE"));
        }
        // Only the substitute view is enabled and the search returned zero items, so the popup was
        // shown with nothing in it and no further check applies.
        if (configPopup.CfgVs == true && configPopup.CfgVc == false && fs != null && fs.Items == 0)
        {
            result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p, 0, operacion.MedicamentoOrigen, $"SHOW_EMPTY_POPUP"));
            return result;
        }
        var vs = popupLogs.FirstOrDefault(x => x.Op == "vs");
        var vc = popupLogs.FirstOrDefault(x => x.Op == "vc");
        // Caso POPUP CERRADO O CANCELADO
        if (vs == null && vc == null)
        {
            // No vs or vc means the popup was closed, so the origin product is expected to remain
            // in the sale.
            if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoOrigen) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Any())
            {
                var l = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].First();
                result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p, l.IdNLinea, operacion.MedicamentoOrigen, $"POPUP_CLOSED_MANUALY"));
                // Consumes the matched line, so a later operation or second popup with the same
                // code matches the next line. For example, code X on lines 2 and 5: the first
                // match reports 2, the next one reports 5.
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Skip(1).OrderBy(x => x.IdNLinea);
            }
            else
            {
                result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p, 0, operacion.MedicamentoOrigen, $"POPUP_CLOSED_MANUALY,ORIGIN_CN_REMOVED_MANUALY"));
            }
            return result;
        }
        // A vs log wins over vc. When both appear, only the substitute is checked.
        if (vs != null)
        {
            if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoSustitutiva) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Any())
            {
                var l = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].First();
                result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p + "_vs", l.IdNLinea, operacion.MedicamentoSustitutiva, $"SUSTITUTIVA_REGISTERED_IN_SALE"));
                // Same consumption as for the origin code, so two substitutions to one product
                // need two sale lines.
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Skip(1).OrderBy(x => x.IdNLinea);
            }
            else
            {
                result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p + "_vs", 0, operacion.MedicamentoSustitutiva, $"SUSTITUTIVA_FAIL_NOT_REGISTERED_IN_SALE"));
            }
            return result;
        }
        if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoCruzada) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Any())
        {
            var l = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].First();
            result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p + "_vc", l.IdNLinea, operacion.MedicamentoCruzada, $"CRUZADA_REGISTERED_IN_SALE"));
            // Same consumption, so each sale line backs at most one reported suggestion.
            lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Skip(1).OrderBy(x => x.IdNLinea);
        }
        else
        {
            result.Add((operacion.TraceId, operacion.MedicamentoOrigen, p + "_vc", 0, operacion.MedicamentoCruzada, $"CRUZADA_FAIL_NOT_REGISTERED_IN_SALE"));
        }
        return result;
    }
    private static List<LogPopup> GetFirstPopupLogs(LogPopup[] currentLogsPopup)
    {
        List<LogPopup> popupLogs = [];
        bool enPopup = false;
        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p1")
            {
                popupLogs.Add(log);
                enPopup = true;
                continue;
            }
            // Termina el popup 1
            if (log.Op == "p2" || log.Op == "vf")
            {
                break;
            }

            if (enPopup)
            {
                popupLogs.Add(log);
            }
        }
        return popupLogs;
    }
    private static List<LogPopup> GetSecondPopupLogs(LogPopup[] currentLogsPopup)
    {
        List<LogPopup> popupLogs = [];
        bool enPopup = false;
        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p2")
            {
                popupLogs.Add(log);
                enPopup = true;
                continue;
            }
            // Termina el popup 2
            if (log.Op == "vf")
            {
                break;
            }

            if (enPopup)
            {
                popupLogs.Add(log);
            }
        }
        return popupLogs;
    }

    private static List<(int IdNLinea, string Codigo)> TryReadChangesFromDatabase(
        int ventaId, string puestoNombre, int maxRetries = 3)
    {
        var attempts = 0;
        // Up to maxRetries attempts with a 1 s pause after each failure, including the last. If
        // all fail, the analysis of this sale ends empty.
        while (attempts < maxRetries)
        {
            try
            {
                return ReadChangesFromDatabase(ventaId, puestoNombre);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Error al leer cambios de la base de datos para ventaId {ventaId}: {ex.Message}. Intento {attempts + 1} de {maxRetries}");
                attempts++;
                Thread.Sleep(1000); // Wait for 1 second before retrying
            }
        }

        throw new Exception($"No se pudo leer cambios de la base de datos para ventaId {ventaId} después de {maxRetries} intentos");
    }

    private static List<(int IdNLinea, string Codigo)> ReadChangesFromDatabase(int ventaId, string puestoNombre)
    {
        var ventasIds = new List<int>();
        var lineVenta = new List<(int IdNLinea, string Codigo)>();
        try
        {
            using (var connection = new SqlConnection(_connectionString))
            {
                connection.Open();
                // Determinar si la venta tiene cobro conjunto. la venta siguiente tiene exactamente la misma fecha que la anterior.

                var queryVenta = @"
                    SELECT TOP 2 IdVenta, Empresa, FechaHora
                    FROM Venta
                    WHERE Maquina = @puestoNombre
                    ORDER BY IdVenta DESC;";

                var ventas = new List<(int Empresa, int IdVenta, DateTime FechaHora)>();

                using (var command = new SqlCommand(queryVenta, connection))
                {
                    command.Parameters.AddWithValue("@puestoNombre", puestoNombre);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var empresa = reader["Empresa"] == DBNull.Value ? (int?)null : Convert.ToInt32(reader["Empresa"]);
                            var idVentaTmp = Convert.ToInt32(reader["IdVenta"]);
                            var fechaHora = Convert.ToDateTime(reader["FechaHora"]);
                            // Rows with a null Empresa are dropped, so the two newest sales can
                            // leave one entry or none.
                            if (empresa != null)
                            {
                                ventas.Add((empresa.Value, idVentaTmp, fechaHora));
                            }
                        }
                    }
                }

                if (ventas.Count == 0)
                {
                    _logger.Warn("No se encontraron ventas para el puesto " + puestoNombre);
                    return lineVenta;
                }
                else
                {
                    // caja 1: venta es la ultima
                    ventasIds.Add(ventas[0].IdVenta);

                    // caja 2: venta es la ultima y la venta es conjunta con la anterior
                    if (ventas.Count == 2 && ventas[0].Empresa != ventas[1].Empresa && ventas[0].IdVenta - ventas[1].IdVenta == 1 && ventas[0].FechaHora == ventas[1].FechaHora)
                    {
                        // Es una venta conjunta o la misma venta procesada por otro médico
                        ventasIds.Add(ventas[1].IdVenta);
                    }
                }

                // One parameter per sale id, @idVenta0 and maybe @idVenta1, so the IN list never
                // holds literal values.
                var idParams = ventasIds.Select((id, i) => "@idVenta" + i).ToList();

                var query = @"
                    SELECT Codigo FROM LineaVenta WITH (NOLOCK)
                    WHERE IdVenta IN (" + string.Join(',', idParams) + @")
                    ORDER BY IdVenta, IdNLinea";

                var index = 0;

                using (var command = new SqlCommand(query, connection))
                {
                    for (var i = 0; i < ventasIds.Count; i++)
                    {
                        command.Parameters.AddWithValue(idParams[i], ventasIds[i]);
                    }
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // IdNLinea here is the read order across both sales, not the column.
                            // Sale 41 with two lines and sale 42 with one give 1, 2, 3, in IdVenta
                            // order.
                            ++index;
                            var codigo = reader["Codigo"].ToString();
                            lineVenta.Add((index, codigo));
                        }
                    }
                }
            }
            return lineVenta;
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            // Rethrown so the retry loop counts this attempt.
            throw;
        }
    }
}
