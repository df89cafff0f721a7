using Newtonsoft.Json;
using NLog;
using System.Net.Http.Headers;
using System.Text;
using Zalnomex.VentaSmart.Configuration;

namespace Zalnomex.VentaSmart.Statistics;

/// <summary>
/// Posts a sale's statistics to the API and keeps a copy of what was sent in ventas/post when the
/// API accepted it, or in ventas/post-error when not.
/// </summary>
static class Notifier
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private static readonly HttpClient _httpClient = new();

    internal static async Task SendRecomendacionVentastatisticsAsync(RecomendacionVentaStatistics statistics)
    {
        var json = JsonConvert.SerializeObject(statistics);
        var folder = "ventas/post-error";
        try
        {
            var apiConnection = ConfigurationManager.GetApiConnection();
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{apiConnection.ApiUrl.TrimEnd('/')}/api/recomendaciones/estadisticas/venta")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            // El mismo Basic que el servicio REST: "<token>:" en Base64.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{apiConnection.Token}:")));

            using var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                folder = "ventas/post";
                _logger.Info($"Estadísticas de la venta {statistics.IdVenta} enviadas.");
            }
            else
            {
                _logger.Error($"Error al enviar estadísticas de la venta {statistics.IdVenta}. Código de estado: {response.StatusCode}. Response: '{await response.Content.ReadAsStringAsync()}'");
            }
        }
        catch (Exception ex)
        {
            _logger.Error($"Error al enviar estadísticas de la venta {statistics.IdVenta}: {ex.Message}");
        }

        File.WriteAllText(Path.Combine(folder, $"VID{statistics.IdVenta}.json"), json);
    }
}
