/*
 * Sends log lines to the update server as fire-and-forget JSON posts to api/log.php under the
 * update URL. Each post carries the machine name, the first IPv4 address, the product version and
 * a three-letter level set by Info, Warn or Error. Send failures go only to the local NLog debug
 * log and never reach the caller.
 */
using NLog;
using System;
using System.Net.Http;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Zalnomex.VentaSmart.Updater;

internal class RemoteLogger
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly string _logUrl;
    private readonly string _hostname;
    private readonly string _localIp;
    private readonly string _version;
    private readonly HttpClient _httpClient;

    /// <summary>
    /// Host name, address and version are read once here and reused for every message. The
    /// HttpClient is shared with its owner, so that client's timeout also applies to log posts.
    /// </summary>
    public RemoteLogger(string updateUrl, HttpClient httpClient)
    {
        _logUrl = updateUrl.TrimEnd('/') + "/api/log.php";
        _hostname = Environment.MachineName;
        _localIp = GetLocalIp();
        _version = AssemblyFile.GetProductVersion() ?? "?";
        _httpClient = httpClient;
    }

    public void Info(string message) => Send("INF", message);
    public void Warn(string message) => Send("WRN", message);
    public void Error(string message) => Send("ERR", message);

    /// <summary>
    /// Returns the first IPv4 entry in the local host's address list, or "?" if there is none or
    /// the DNS lookup throws.
    /// </summary>
    private static string GetLocalIp()
    {
        try
        {
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                    return ip.ToString();
            }
        }
        catch { }
        return "?";
    }

    private void Send(string level, string message)
    {
        // The post runs on the thread pool and its task is discarded, so callers return at once
        // and messages can arrive out of order.
        _ = Task.Run(async () =>
        {
            try
            {
                var payload = new
                {
                    hostname = _hostname,
                    ip = _localIp,
                    level = level,
                    version = _version,
                    message = message
                };
                var content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                var response = await _httpClient.PostAsync(_logUrl, content);
                if (!response.IsSuccessStatusCode)
                    _logger.Debug($"RemoteLogger: HTTP {(int)response.StatusCode} al enviar log");
            }
            catch (Exception ex)
            {
                _logger.Debug("RemoteLogger: Error al enviar log: " + ex.Message);
            }
        });
    }
}
