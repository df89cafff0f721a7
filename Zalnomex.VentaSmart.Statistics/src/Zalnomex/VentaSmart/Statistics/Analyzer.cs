/*
 * Turns sale log files dropped into a watched folder into recommendation statistics and sends them
 * on. The two event handlers pass every created, changed or renamed file to OnFileEventDetected.
 * That method keeps only names of the form VID{digits}.txt, reads the lines, and builds a
 * RecomendacionVentaStatistics whose header comes from the first vf record and whose operations
 * come from the remaining records grouped by traceId. It then renames the file with an ANALYZED--
 * prefix, adds the ERP-specific extra records to LogSource, and passes the result to Notifier.
 * SetDirectoryPath must run before events arrive, because the rename target is built from it.
 */
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using NLog;
using System.Diagnostics;

namespace Zalnomex.VentaSmart.Statistics;

class Analyzer
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    // Patrón de archivo: VID{idventa}.txt
    private static readonly System.Text.RegularExpressions.Regex FileNamePattern = new System.Text.RegularExpressions.Regex(
        @"^VID(?<idventa>\d+)\.txt$",
        System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// Holds the renamed paths of analysed files. Entries are never removed, so the set grows by
    /// one for each file that is processed.
    /// </summary>
    private static HashSet<string> _processedFiles = new HashSet<string>();
    /// <summary>
    /// Folder that renamed files are moved into. It stays empty until SetDirectoryPath is called.
    /// </summary>
    private static string _directoryPath = string.Empty;
    private static string _connectionString = string.Empty;

    internal static void SetDirectoryPath(string directoryPath)
    {
        _directoryPath = directoryPath;
    }

    /// <summary>
    /// Because the handler is async void, its caller never observes its completion or exceptions.
    /// OnFileEventDetected therefore catches everything itself.
    /// </summary>
    internal static async void OnFileCreatedOrChanged(object sender, FileSystemEventArgs e)
    {
        _logger.Info($"Archivo detectado por created or changed: {e.Name}");
        await OnFileEventDetected(new FileEvent(e.Name, e.FullPath));
    }

    internal static async void OnFileRenamed(object sender, RenamedEventArgs e)
    {
        _logger.Info($"Archivo detectado por rename: {e.Name}");
        await OnFileEventDetected(new FileEvent(e.Name, e.FullPath));
    }

    /// <summary>
    /// Procesa el evento del archivo detectado: analiza el archivo y, si cumple el patrón, extrae la información necesaria y la envía por notificación.
    /// </summary>
    /// <param name="e">Archivo detectado</param>
    private static async Task OnFileEventDetected(FileEvent e)
    {
        try
        {
            // Evitar procesar el mismo archivo dos veces
            if (_processedFiles.Contains(e.FullPath))
            {
                _logger.Info($"Archivo ya procesado: {e.Name}");
                return;
            }

            // Extraer el nombre del archivo y verificar que cumple el patrón VID{idventa}.txt
            string fileName = Path.GetFileName(e.FullPath);
            // The pattern is anchored and case-sensitive. For example, "VID12.txt" matches with
            // idventa "12", while "ANALYZED--VID12.txt" and "VID12.TXT" are ignored.
            var match = FileNamePattern.Match(fileName);
            if (!match.Success)
            {
                _logger.Info($"Archivo ignorado: {fileName}");
                return;
            }

            _logger.Info($"Archivo válido detectado: {fileName}");
            // The id stays a digit string, so leading zeros such as "007" are kept.
            string idventa = match.Groups["idventa"].Value;
            // Any failure from here on goes to this method's catch block. That includes a read
            // error while the file is still being written, or a missing vf header. The file keeps
            // its original name, so a later Created or Changed event for it is analysed again.
            string[] logs = File.ReadAllLines(e.FullPath);
            // This throws when no line parses as an op=vf record, so such a file is neither
            // renamed nor notified.
            RecomendacionVentaStatistics recomendacionVentaStatistics = AnalyzeRecomendacionVentaStatisticsFromLogsForVentaId(idventa, logs);
            _logger.Info($"Estadísticas de recomendación de venta analizada: {recomendacionVentaStatistics.IdVenta}");

            // Renombrar el archivo procesado para evitar reprocesos
            string newFileName = $"ANALYZED--{e.Name}";
            // The target folder comes from _directoryPath, not from the folder in e.FullPath.
            string newFilePath = Path.Combine(_directoryPath, newFileName);
            File.Move(e.FullPath, newFilePath);
            // Add returns false when the path is already present. In that case only the first call
            // to add it goes on to send a notification.
            if (!_processedFiles.Add(newFilePath))
            {
                _logger.Info($"Archivo ya procesado (concurrencia): {newFilePath}");
                return;
            }
            _logger.Info($"Archivo renombrado a: {newFileName}");

            // Si no hay operaciones (de acciones clave) en el archivo, ignorarlo (se renombra igualmente)
            if (recomendacionVentaStatistics.Operaciones.Count == 0)
            {
                _logger.Info($"No se encontraron operaciones (apertura popup) en el archivo: {newFileName}, se ignoran estadísticas");
                return;
            }

            // Si es farmatic, realizar análisis custom de traceId
            if (Program.GetErpName() == "farmatic")
            {
                var customSw = Stopwatch.StartNew();
                List<(string traceId, 
                    string cn_origen,
                    string op, 
                    int idNLinea, 
                    string cn, 
                    string result)> customRecords = AnalyzerFarmatic.AnalyzeCustom(idventa, logs, recomendacionVentaStatistics);

                if (customRecords.Count > 0)
                {
                    // LogSource already holds the raw lines, so a marker line is added first. Each
                    // record then follows as one key=value line separated by semicolons.
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM FARMATIC ANALYSIS ***";
                    foreach (var cr in customRecords)
                        recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}traceId={cr.traceId};cn_origen={cr.cn_origen};op={cr.op};idNLinea={cr.idNLinea};cn={cr.cn};result={cr.result}";
                }
                else
                {
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM FARMATIC ANALYSIS EMPTY ***";
                }
                _logger.Info($"Farmatic custom analysis time: {customSw.ElapsedMilliseconds}ms");
            }
            // Si es unycop-win, realizar análisis custom de traceId
            else if (Program.GetErpName() == "unycop")
            {
                var customSw = Stopwatch.StartNew();
                List<(string traceId,
                    string cn_origen,
                    string op,
                    int idNLinea,
                    string cn,
                    string result)> customRecords = AnalyzerUnycop.AnalyzeCustom(idventa, logs, recomendacionVentaStatistics);

                if (customRecords.Count > 0)
                {
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM UNYCOP-WIN ANALYSIS ***";
                    foreach (var cr in customRecords)
                        recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}traceId={cr.traceId};cn_origen={cr.cn_origen};op={cr.op};idNLinea={cr.idNLinea};cn={cr.cn};result={cr.result}";
                }
                else
                {
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM UNYCOP-WIN ANALYSIS EMPTY ***";
                }
                _logger.Info($"Farmatic custom analysis time: {customSw.ElapsedMilliseconds}ms");
            }
            // Si es nixfarma-nf6, realizar análisis custom de traceId
            else if (Program.GetErpName() == "nixfarma")
            {
                var customSw = Stopwatch.StartNew();
                List<(string traceId,
                    string cn_origen,
                    string op,
                    int idNLinea,
                    string cn,
                    string result)> customRecords = AnalyzerNixfarma.AnalyzeCustom(idventa, logs, recomendacionVentaStatistics);

                if (customRecords.Count > 0)
                {
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM NIXFARMA ANALYSIS ***";
                    foreach (var cr in customRecords)
                        recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}traceId={cr.traceId};cn_origen={cr.cn_origen};op={cr.op};idNLinea={cr.idNLinea};cn={cr.cn};result={cr.result}";
                }
                else
                {
                    recomendacionVentaStatistics.LogSource += $"{Environment.NewLine}*** CUSTOM NIXFARMA ANALYSIS EMPTY ***";
                }
                _logger.Info($"Farmatic custom analysis time: {customSw.ElapsedMilliseconds}ms");
            }

            // The file was renamed before this call, so if sending fails, the error is only logged
            // and the renamed file is not analysed again.
            await Notifier.SendRecomendacionVentastatisticsAsync(recomendacionVentaStatistics);
        }
        catch (Exception ex)
        {
            // Only the message is logged. A failure before the move leaves the original name in
            // place, so a later event can retry the file.
            _logger.Error($"Error al procesar archivo: {ex.Message}");
        }
    }

    /// <summary>
    /// Lines that cannot be parsed are dropped from the statistics, but LogSource still keeps every
    /// original line. The configuraciones map is filled during parsing but is not read in this
    /// method.
    /// </summary>
    private static RecomendacionVentaStatistics AnalyzeRecomendacionVentaStatisticsFromLogsForVentaId(string ventaId, string[] logs)
    {
        var configuraciones = new Dictionary<string, (bool sustitutivas, bool cruzadas)>();
        var logPopups = logs.Select(log => ParseLog(log, configuraciones)).Where(record => record != null).ToList();

        // Cabecera: primer log con op == "vf"
        var headerLog = logPopups.FirstOrDefault(record => record.Op == "vf")
            ?? throw new InvalidOperationException("No se encontró un registro con op=vf para la cabecera.");

        // Operaciones: el resto de logs agrupados por traceId
        var operaciones = logPopups
            .Where(record => record.Op != "vf")
            .GroupBy(record => record.TraceId)
            .Select(group => new RecomendacionVentaStatistics.Operacion()
            {
                TraceId = group.Key,
                MedicamentoOrigen = group.FirstOrDefault(r => r.Op == "p1")?.Cn ?? "",
                MedicamentoSustitutiva = group.FirstOrDefault(r => r.Op == "vs")?.Cn ?? "",
                MedicamentoCruzada = group.FirstOrDefault(r => r.Op == "vc")?.Cn ?? "",
                SustitutivaConfigurada = group.FirstOrDefault(r => r.Op == "fs" && r.Items > 0)?.Items > 0,
                CruzadaConfigurada = group.FirstOrDefault(r => r.Op == "fc" && r.Items > 0)?.Items > 0,
            }).ToList();

        return new RecomendacionVentaStatistics()
        {
            IdVenta = ventaId,
            TraceId = headerLog.TraceId,
            Fecha = headerLog.Datetime,
            Vendedor = headerLog.Ve,
            Operaciones = operaciones,
            LogSource = string.Join(Environment.NewLine, logs)
        };
    }

    internal static LogPopup? ParseLog(string log, Dictionary<string, (bool cfg_vs, bool cfg_vc)> configuraciones)
    {
        try
        {
            // Parts that split into more or fewer than two pieces are skipped, so a value that
            // contains '=' is lost. A key that appears twice makes ToDictionary throw, and the
            // line returns null.
            var keyValuePairs = log.Split(';')
                                    .Select(part => part.Split('='))
                                    .Where(pair => pair.Length == 2)
                                    .ToDictionary(pair => pair[0], pair => pair[1]);

            // datetime and traceId are required. A missing key or an unparseable date makes the
            // line return null, so "op=fs;items=2;traceId=t1" is dropped. DateTime.Parse uses the
            // current culture.
            var record = new LogPopup
            {
                Datetime = DateTime.Parse(keyValuePairs["datetime"]),
                TraceId = keyValuePairs["traceId"],
                Ve = keyValuePairs.GetValueOrDefault("ve", ""),
                Cn = keyValuePairs.GetValueOrDefault("cn", ""),
                Op = keyValuePairs.GetValueOrDefault("op", "")
            };

            if (record.Op == "cfg")
            {
                // bool.Parse accepts "true" or "false" in any letter case. Any other value throws,
                // and the whole line is discarded.
                bool cfg_vs = bool.Parse(keyValuePairs.GetValueOrDefault("cfg_vs", "false"));
                bool cfg_vc = bool.Parse(keyValuePairs.GetValueOrDefault("cfg_vc", "false"));
                record.CfgVs = cfg_vs;
                record.CfgVc = cfg_vc;
                // The map is keyed by cn, so a later cfg line for the same cn overwrites the
                // earlier one.
                configuraciones[record.Cn] = (cfg_vs, cfg_vc);
            }

            if (record.Op == "fs" || record.Op == "fc")
            {
                // Only fs and fc lines read items, and a missing value counts as 0. A non-numeric
                // value makes the line return null.
                record.Items = int.Parse(keyValuePairs.GetValueOrDefault("items", "0"));
            }

            return record;
        }
        catch
        {
            // Ignorar líneas que no cumplan el formato esperado
            return null;
        }
    }
}
