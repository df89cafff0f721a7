/*
 * Turns a TNS alias into a "host:port/service" data source. It finds sqlplus executables with the
 * Windows `where` command and derives each install's network\admin folder. It then parses the
 * tnsnames.ora file in that folder with regexes. The first file whose alias block gives both a TCP
 * host and a SERVICE_NAME wins, the port defaults to 1521, and the result is null when no file
 * qualifies.
 */
using System.Text.RegularExpressions;
using NLog;

namespace Zalnomex.VentaSmart;

public static class OracleTnsAnalyzer
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    public static string? GetDirectDataSourceFromTns(string tnsAlias)
    {
        var sqlplusPaths = GetSqlplusPaths();
        // Holds the admin folders already checked, compared case-insensitively, so two sqlplus
        // entries from the same install read the file only once.
        var oracleHomes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sqlplusPath in sqlplusPaths)
        {
            var oracleHome = Path.GetDirectoryName(sqlplusPath);
            if (string.IsNullOrWhiteSpace(oracleHome)) continue;
            // Caso típico: C:\oracle\product\11.2.0\dbhome_1\bin\sqlplus.exe
            // ORACLE_HOME = C:\oracle\product\11.2.0\dbhome_1
            // TNS_ADMIN = C:\oracle\product\11.2.0\dbhome_1\NETWORK\ADMIN
            var tnsAdmin = Path.Combine(oracleHome, "..", "network", "admin");
            // GetFullPath collapses the "..": …\dbhome_1\bin plus ..\network\admin becomes
            // …\dbhome_1\network\admin.
            tnsAdmin = Path.GetFullPath(tnsAdmin);
            if (!oracleHomes.Add(tnsAdmin))
                continue;
            var tnsFile = Path.Combine(tnsAdmin, "tnsnames.ora");
            if (File.Exists(tnsFile))
            {
                _logger.Info($"[INFO] Revisando {tnsFile}");
                string tnsText = File.ReadAllText(tnsFile);
                var match = FindTnsAliasBlock(tnsText, tnsAlias);
                // When the alias is absent, the warning goes to the console rather than the log,
                // and the next install is tried.
                if (match == null || !match.Success)
                {
                    Console.WriteLine($"[WARN] Alias {tnsAlias} no encontrado en {tnsFile}");
                    continue;
                }
                var block = match.Groups["block"].Value;
                var host = GetValueFromAddressBlock(block, "HOST");
                var port = GetValueFromAddressBlock(block, "PORT") ?? "1521";
                var service = GetValueFromConnectDataBlock(block, "SERVICE_NAME");
                // If the host or service is missing, the loop moves on to the next install.
                if (!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(service))
                {
                    // For example, HOST=dbsrv with no PORT and SERVICE_NAME=ORCL gives
                    // "dbsrv:1521/ORCL".
                    return $"{host}:{port}/{service}";
                }
            }
        }
        return null;
    }
    private static Match? FindTnsAliasBlock(string tnsText, string alias)
    {
        // Balancing groups match the parentheses after "alias =" up to its closing bracket, so
        // nested DESCRIPTION and ADDRESS lists stay in one block. The alias is escaped, so dots in
        // it match literally, and starts a name, so another alias ending in it does not match.
        string pattern = $@"(?i)(?<block>(?<![\w.-]){Regex.Escape(alias)}\s*=\s*\((?>[^()]|\((?<depth>)|\)(?<-depth>))*(?(depth)(?!))\))";
        return Regex.Match(tnsText, pattern);
    }

    private static string? GetValueFromAddressBlock(string block, string key)
    {
        // Matches each ADDRESS entry with up to two levels of nested parentheses inside it. Only
        // TCP entries are searched, and the first one that contains the key supplies the value.
        var addrMatches = Regex.Matches(block, @"\(ADDRESS\s*=\s*((?>[^()]|\((?>[^()]|\([^()]*\))*\))*)\)", RegexOptions.IgnoreCase);
        foreach (Match addrMatch in addrMatches)
        {
            _logger.Debug(@"bloque ADDRESS encontrado {0}", addrMatch.Value);
            if (Regex.IsMatch(addrMatch.Value, @"PROTOCOL\s*=\s*TCP", RegexOptions.IgnoreCase))
            {
                // The key is placed into the pattern without escaping, and the captured value runs
                // up to the next ")" or whitespace.
                var value = Regex.Match(addrMatch.Value, key + @"\s*=\s*([^\)\s]+)", RegexOptions.IgnoreCase);
                if (value.Success)
                {
                    return value.Groups[1].Value;
                }
            }
        }
        return null;
    }

    private static string? GetValueFromConnectDataBlock(string block, string key)
    {
        // Takes the first occurrence of the key anywhere in the alias block, not only inside
        // CONNECT_DATA.
        var service = Regex.Match(block, key + @"\s*=\s*([^\)\s]+)", RegexOptions.IgnoreCase);
        _logger.Debug(@"bloque {0} encontrado: {1}", key, service.Value);
        if (!service.Success) return null;
        return service.Groups[1].Value;
    }

    private static List<string> GetSqlplusPaths()
    {
        var paths = new List<string>();
        try
        {
            // `where` prints one full path per match. Lines that are not existing files are
            // skipped, and any failure to start the command leaves the list empty.
            var psi = new System.Diagnostics.ProcessStartInfo("where", "sqlplus")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = System.Diagnostics.Process.Start(psi)!;
            while (!process.StandardOutput.EndOfStream)
            {
                var line = process.StandardOutput.ReadLine();
                if (!string.IsNullOrWhiteSpace(line) && File.Exists(line))
                {
                    paths.Add(line.Trim());
                    _logger.Info($"[INFO] Encontrado sqlplus en: {line.Trim()}");
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"[ERROR] No se pudo ejecutar 'where sqlplus': {ex.Message}");
        }
        return paths;
    }
}
