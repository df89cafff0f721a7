/*
 * Works out, for each recommendation operation of one sale, what the cashier did with the popups,
 * by checking the popup logs against the sale lines stored in Oracle. AnalyzeCustom finds the
 * sale's operation group from ventaId and the machine name. It then reads that group's lines,
 * keeps only the article codes the operations mention, and indexes them by code. It also parses
 * the logs into time-ordered arrays per trace. For each operation it cuts the first and second
 * popup segments out of the trace and passes them to AnalizePopupGroup, which takes matched lines
 * out of the shared index so the same sale line cannot be matched twice.
 */
using Oracle.ManagedDataAccess.Client;
using NLog;

class AnalyzerNixfarma
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Stays empty until SetConnectionString is called, so that call must come before AnalyzeCustom
    /// or every database read fails and is retried.
    /// </summary>
    private static string _connectionString = string.Empty;
    /// <summary>
    /// Internal, so other code in the assembly can set it before first use; once it is non-null,
    /// GetPuestoNonmbre keeps that value instead of the machine name.
    /// </summary>
    internal static string? _puestoNombre = null;

    internal static void SetConnectionString(string connectionString)
    {
        _connectionString = connectionString;
    }

    private static string GetPuestoNonmbre()
    {
        _puestoNombre ??= Environment.MachineName;
        return _puestoNombre;
    }

    /// <summary>
    /// Returns one tuple per outcome found (an operation can yield several). It returns an empty
    /// list when the group is not found or any step throws, so partial results are thrown away.
    /// </summary>
    internal static List<(string TraceId, string CodigoOrigen, string PopupNumber, int Linea, string Codigo, string Result)> AnalyzeCustom(string ventaId, string[] logs, RecomendacionVentaStatistics statistics)
    {
        try
        {
            var puestoNombre = GetPuestoNonmbre();
            // Every code any operation refers to, used to keep only the sale lines that can match
            // an operation.
            var allCodigosOperaciones = new HashSet<string>();

            statistics.Operaciones.ForEach(x =>
            {
                allCodigosOperaciones.Add(x.MedicamentoOrigen);
                allCodigosOperaciones.Add(x.MedicamentoSustitutiva);
                allCodigosOperaciones.Add(x.MedicamentoCruzada);
            });

            // Drops null or empty codes, for example an operation with no cross-sell code, so
            // blank article codes never enter the index.
            allCodigosOperaciones.RemoveWhere(string.IsNullOrEmpty);

            // Drops the last five characters and uses the final one to pick the company:
            // "987600001" gives sale 9876 and "EMP1", and any final character other than '1' gives
            // "EMP2". A string too short or not numeric throws here, and the outer catch turns
            // that into an empty result.
            var ventaIdPart = ventaId[..^5];
            var ventaIdEmpresa = ventaId[^1] == '1' ? "EMP1" : "EMP2";

            // The same count is reused as the retry limit for both database reads.
            const int TRY_GET_ID_GRUPO_ACCESO_COUNT = 3;

            var grupoOperacion = TryGetGrupoOperacionFromDatabase(int.Parse(ventaIdPart), puestoNombre, ventaIdEmpresa, TRY_GET_ID_GRUPO_ACCESO_COUNT);

            // Zero is the sentinel for both "no row found" and "all retries failed".
            if (grupoOperacion == 0)
            {
                _logger.Error("No se encontró el grupo de operación para la ventaId " + ventaId + " en la base de datos");
                return [];
            }

            // grupo por el codigo, para tener acceso rapido
            var lineasVentaConcernAgrupedCodigo = TryReadChangesFromDatabase(grupoOperacion, TRY_GET_ID_GRUPO_ACCESO_COUNT)
                                    .Where(l => allCodigosOperaciones.Contains(l.art_codigo))
                                    .OrderBy(l => l.linea_grupo)
                                    .ToList()
                                    .GroupBy(concern => concern.art_codigo)
                                    .Select(group => new { Codigo = group.Key, Lineas = group.OrderBy(x => x.linea_grupo) })
                                    .ToDictionary(x => x.Codigo, x => x.Lineas);


            // The same dictionary instance is handed to every ParseLog call for this sale.
            Dictionary<string, (bool cfgCu, bool cfgDp)> configuraciones = [];

            // Each trace's logs are sorted by Datetime because the popup segment scans below
            // depend on time order to find p1, p2 and vf boundaries.
            var currentLogsFarmaticDict = logs
                                        .Select(log => Analyzer.ParseLog(log, configuraciones))
                                        .Where(record => record is not null)
                                        .ToArray()!
                                        .GroupBy(x => x.TraceId!)
                                        .ToDictionary(x => x.Key, x => x.OrderBy(p => p.Datetime).ToArray());


            List<(string, string, string, int, string, string)> records = [];

            foreach (var operacion in statistics.Operaciones)
            {
                if (!currentLogsFarmaticDict.TryGetValue(operacion.TraceId, out var currentLogsPopup))
                {
                    records.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, "MISSING"));
                    continue;
                }

                // The analysis needs both the cfg entry for the origin code and a non-empty first
                // popup segment; without either the operation is marked as a conflict.
                var configPopup = currentLogsPopup.FirstOrDefault(x => x.Op == "cfg" && x.Cn == operacion.MedicamentoOrigen);
                var popupLogs1 = GetFirstPopupLogs(currentLogsPopup);
                var popupLogs2 = GetSecondPopupLogs(currentLogsPopup);

                if (configPopup is null || popupLogs1.Count == 0)
                {
                    records.Add((operacion.TraceId, operacion.MedicamentoOrigen, "x", 0, operacion.MedicamentoOrigen, "CONFLICT_POPUP_CN_ANALYSIS"));
                    continue;
                }


                // Both popup groups and all later operations share the same line index, so which
                // operation claims a given sale line depends on the order of
                // statistics.Operaciones.
                records.AddRange(AnalizeFirstPopupGroup(operacion, configPopup, popupLogs1, lineasVentaConcernAgrupedCodigo));

                if (popupLogs2.Count > 0)
                {
                    records.AddRange(AnalizeSecondPopupGroup(operacion, configPopup, popupLogs2, lineasVentaConcernAgrupedCodigo));
                }
            }

            return records;
        }
        catch (Exception ex)
        {
            // This also catches the exception TryReadChangesFromDatabase throws after its retries,
            // so records already built are discarded.
            _logger.Error("Error al procesar líneas de ventas de farmatic: " + ex.Message);
            return [];
        }
    }

    /// <summary>
    /// Tags results with "1"; AnalizeSecondPopupGroup is identical apart from tag "2".
    /// </summary>
    private static IEnumerable<(string TraceId, string CodigoOrigen, string PopupNumber, int Linea, string Codigo, string Result)> AnalizeFirstPopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int linea_grupo, string art_codigo)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(
            operacion,
            configPopup,
            popupLogs,
            lineasVentaConcernAgrupedCodigo,
            popupNumberTag: "1");
    }
    private static IEnumerable<(string TraceId, string CodigoOrigen, string PopupNumber, int Linea, string Codigo, string Result)> AnalizeSecondPopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int linea_grupo, string art_codigo)>> lineasVentaConcernAgrupedCodigo)
    {
        return AnalizePopupGroup(
            operacion,
            configPopup,
            popupLogs,
            lineasVentaConcernAgrupedCodigo,
            popupNumberTag: "2");
    }

    /// <summary>
    /// Checks run in a fixed order. A missing fs response is recorded, but the analysis goes on. An
    /// empty popup ends it. A popup with neither vs nor vc is treated as closed by hand. Otherwise
    /// vs wins over vc. Each matched line is removed from the index.
    /// </summary>
    private static IEnumerable<(string TraceId, string CodigoOrigen, string PopupNumber, int Linea, string Codigo, string Result)> AnalizePopupGroup(
        RecomendacionVentaStatistics.Operacion operacion,
        LogPopup configPopup,
        List<LogPopup> popupLogs,
        Dictionary<string, IOrderedEnumerable<(int linea_grupo, string art_codigo)>> lineasVentaConcernAgrupedCodigo,
        string popupNumberTag)
    {
        // Tag "1" gives "p1", and the outcomes below append "_vs" or "_vc", e.g. "p1_vs".
        string popupNumber = $"p{popupNumberTag}";

        List<(string TraceId, string CodigoOrigen, string PopupNumber, int Linea, string Codigo, string Result)> records = [];

        var responseFs = popupLogs.FirstOrDefault(x => x.Op == "fs");

        // No return here, so a popup without fs can yield both this record and one of the outcomes
        // below.
        if (responseFs is null)
        {
            // EL POPUP SUSTITUTIVA FORZOSA DEBERIA SER SIEMPRE FS.
            records.Add((operacion.TraceId, operacion.MedicamentoOrigen, $"fs{popupNumberTag}", 0, operacion.MedicamentoOrigen, "MISSING_SUSTITUTIVA_RESPONSE"));
        }

        // When the config shows vs but not vc and fs reported zero items, the popup is classed as
        // empty; this path can only follow a present fs, so it is the only record.
        if (configPopup.CfgVs == true && configPopup.CfgVc == false && responseFs is not null && responseFs.Items == 0)
        {
            records.Add((operacion.TraceId, operacion.MedicamentoOrigen, popupNumber, 0, operacion.MedicamentoOrigen, "SHOW_EMPTY_POPUP"));
            return records;
        }

        var responseVs = popupLogs.FirstOrDefault(x => x.Op == "vs");
        var responseVc = popupLogs.FirstOrDefault(x => x.Op == "vc");

        if (responseVs is null && responseVc is null)
        {
            // Lines are ordered by linea_grupo, so First() takes the lowest unclaimed line for the
            // origin code.
            if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoOrigen) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Any())
            {
                var item = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].First();
                records.Add((operacion.TraceId, operacion.MedicamentoOrigen, popupNumber, item.linea_grupo, operacion.MedicamentoOrigen, "POPUP_CLOSED_MANUALY"));
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoOrigen].Skip(1).OrderBy(x => x.linea_grupo);
            }
            else
            {
                records.Add((operacion.TraceId, operacion.MedicamentoOrigen, popupNumber, 0, operacion.MedicamentoOrigen, "POPUP_CLOSED_MANUALY,ORIGIN_CN_REMOVED_MANUALY"));
            }
            return records;
        }

        // Checked before vc, so a popup that logged both is counted as a substitute choice.
        if (responseVs is not null)
        {
            if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoSustitutiva) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Any())
            {
                var item = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].First();
                records.Add((operacion.TraceId, operacion.MedicamentoOrigen, $"{popupNumber}_vs", item.linea_grupo, operacion.MedicamentoSustitutiva, $"SUSTITUTIVA_REGISTERED_IN_SALE"));
                lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoSustitutiva].Skip(1).OrderBy(x => x.linea_grupo);
            }
            else
            {
                records.Add((operacion.TraceId, operacion.MedicamentoOrigen, popupNumber + "_vs", 0, operacion.MedicamentoSustitutiva, "SUSTITUTIVA_FAIL_NOT_REGISTERED_IN_SALE"));
            }
            return records;
        }

        // Reached only when vc was logged and vs was not.
        if (lineasVentaConcernAgrupedCodigo.ContainsKey(operacion.MedicamentoCruzada) && lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Any())
        {
            var item = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].First();
            records.Add((operacion.TraceId, operacion.MedicamentoOrigen, $"{popupNumber}_vc", item.linea_grupo, operacion.MedicamentoCruzada, "CRUZADA_REGISTERED_IN_SALE"));
            lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada] = lineasVentaConcernAgrupedCodigo[operacion.MedicamentoCruzada].Skip(1).OrderBy(x => x.linea_grupo);
        }
        else
        {
            records.Add((operacion.TraceId, operacion.MedicamentoOrigen, popupNumber + "_vc", 0, operacion.MedicamentoCruzada, "CRUZADA_FAIL_NOT_REGISTERED_IN_SALE"));
        }

        return records;
    }

    /// <summary>
    /// Collects from the first p1 log onward and stops at p2 or vf. Logs before p1 are skipped. If
    /// p2 or vf comes before any p1, the list is empty and the operation becomes a conflict.
    /// </summary>
    private static List<LogPopup> GetFirstPopupLogs(LogPopup[] currentLogsPopup)
    {
        var popupLogs = new List<LogPopup>();
        bool startLogCaptured = false;
        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p1")
            {
                popupLogs.Add(log);
                startLogCaptured = true;
            }
            else if (log.Op == "p2" || log.Op == "vf")
            {
                break;
            }
            else
            {
                if (startLogCaptured) popupLogs.Add(log);
            }
        }
        return popupLogs;
    }

    /// <summary>
    /// Starts at p2 and stops only at vf, so every log after p2 up to vf is included whatever its
    /// Op. A vf before p2 gives an empty list, and the second popup is skipped.
    /// </summary>
    private static List<LogPopup> GetSecondPopupLogs(LogPopup[] currentLogsPopup)
    {
        var popupLogs = new List<LogPopup>();
        bool startLogCaptured = false;
        foreach (var log in currentLogsPopup)
        {
            if (log.Op == "p2")
            {
                popupLogs.Add(log);
                startLogCaptured = true;
            }
            else if (log.Op == "vf")
            {
                break;
            }
            else
            {
                if (startLogCaptured) popupLogs.Add(log);
            }
        }
        return popupLogs;
    }


    /// <summary>
    /// Retries only when an exception is thrown; a zero from "no row" returns at once without
    /// retrying. After maxRetries failures it waits about one second per attempt and then returns 0
    /// instead of throwing.
    /// </summary>
    private static int TryGetGrupoOperacionFromDatabase(int ventaId, string puestoNombre, string empresa, int maxRetries = 3)
    {
        var attempts = 0;

        while (attempts < maxRetries)
        {
            try
            {
                return GetGrupoOperacionFromDatabase(ventaId, puestoNombre, empresa);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Error al leer cambios de la base de datos para ventaId {ventaId}: {ex.Message}. Intento {attempts + 1} de {maxRetries}");
                attempts++;
                Thread.Sleep(1000); // Espera 1 segundo antes de reintentar
            }
        }

        _logger.Error($"No se pudo leer cambios de la base de datos para ventaId {ventaId} después de {maxRetries} intentos");
        return 0;
    }

    /// <summary>
    /// Only the first row is used. When no row matches, a warning is logged and 0 is returned.
    /// Database errors are logged and rethrown so the retry wrapper can try again.
    /// </summary>
    private static int GetGrupoOperacionFromDatabase(int ventaId, string puestoNombre, string empresa)
    {
        try
        {

            using (var connection = new OracleConnection(_connectionString))
            {
                connection.Open();

                var query = """

                    SELECT                       
                      v.operacion_grupo
                    FROM appul.ah_ventas v
                    WHERE v.operacion = :ventaId 
                        AND v.puesto = :puesto 
                        AND v.emp_codigo = :empresa
                    """;

                using var command = new OracleCommand(query, connection);
                // ODP.NET binds parameters by position unless BindByName is set, so this makes the
                // :ventaId, :puesto and :empresa names match the parameters added below.
                command.BindByName = true;
                command.Parameters.Add(new OracleParameter("ventaId", ventaId));
                command.Parameters.Add(new OracleParameter("puesto", puestoNombre));
                command.Parameters.Add(new OracleParameter("empresa", empresa));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The value goes through its string form before conversion to int.
                        var grupoOperacion = Convert.ToInt32(reader["operacion_grupo"].ToString()!);

                        return grupoOperacion;
                    }
                }
            }

            _logger.Warn("No se encontraron ventas para el puesto " + puestoNombre);

            return 0;
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Unlike the group lookup, running out of retries throws rather than returning a sentinel,
    /// which makes AnalyzeCustom return an empty result.
    /// </summary>
    private static List<(int linea_grupo, string art_codigo)> TryReadChangesFromDatabase(int grupoOperacion, int maxRetries = 3)
    {
        var attempts = 0;

        while (attempts < maxRetries)
        {
            try
            {
                return ReadChangesFromDatabase(grupoOperacion);
            }
            catch (Exception ex)
            {
                _logger.Warn($"Error al leer cambios de la base de datos para grupo_operacion {grupoOperacion}: {ex.Message}. Intento {attempts + 1} de {maxRetries}");
                attempts++;
                Thread.Sleep(1000); // Espera 1 segundo antes de reintentar
            }
        }

        throw new Exception($"No se pudo leer cambios de la base de datos para venta grupo_operacion {grupoOperacion} después de {maxRetries} intentos");
    }

    /// <summary>
    /// Returns every line of the group whose situacion is not 'A' as (linea_grupo, art_codigo)
    /// pairs. No matching rows gives an empty list, not an error. The query's ordering is applied
    /// again in AnalyzeCustom, so the index does not depend on it.
    /// </summary>
    private static List<(int linea_grupo, string art_codigo)> ReadChangesFromDatabase(int grupoOperacion)
    {
        var lineasVenta = new List<(int linea_grupo, string art_codigo)>();

        try
        {
            using (var connection = new OracleConnection(_connectionString))
            {
                connection.Open();

                var query = """

                    SELECT 
                      l.emp_codigo, l.vta_operacion, l.linea_venta, 
                      l.operacion_grupo, l.linea_grupo,
                      l.art_codigo, l.art_descripcion, l.situacion FROM appul.ah_venta_lineas l
                    WHERE l.operacion_grupo = :grupoOperacion
                        AND l.situacion <> 'A'                        
                    ORDER BY l.linea_grupo, l.art_codigo, l.art_descripcion
                    """;

                using var command = new OracleCommand(query, connection);
                command.BindByName = true;
                command.Parameters.Add(new OracleParameter("grupoOperacion", grupoOperacion));
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // linea_grupo goes through its string form before conversion to int.
                        var lineaGrupo = Convert.ToInt32(reader["linea_grupo"].ToString()!);

                        // art_codigo is read as a string; the null-forgiving operator below
                        // assumes it is present.
                        var codigo = reader["art_codigo"].ToString();

                        lineasVenta.Add((lineaGrupo, codigo!));
                        
                    }
                }
            }

            return lineasVenta;
        }
        catch (Exception ex)
        {
            _logger.Error("error db: " + ex.Message);
            throw;
        }
    }
}
