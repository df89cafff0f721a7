using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;

namespace Zalnomex.VentaSmart.Services.Zalnomex.Rest;

/// <summary>
/// Every service reply wraps its payload in "data"; a null data value is allowed and is returned as
/// null.
/// </summary>
internal class ZalnomexGenericResponse<T>
{
    [JsonProperty(Required = Required.AllowNull)]
    public T data { get; set; }
}

internal class Cliente
{
    /// <summary>
    /// cod must be present in the JSON or deserialization throws.
    /// </summary>
    [JsonProperty(Required = Required.Always)]
    public string cod { get; set; }

    public string nombre { get; set; }
    public string apellidos { get; set; }
    public string tarjeta { get; set; }
}

internal class Trabajador
{
    [JsonProperty(Required = Required.Always)]
    public string id { get; set; }

    public string nombre { get; set; }
    public string apellidos { get; set; }
    public string tarjeta { get; set; }
}

public class ZalnomexRestService : IZalnomexService
{
    private readonly string _url;
    private readonly HttpClient _restClient;

    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    public ZalnomexRestService(global::Zalnomex.VentaSmart.Configuration.ApiConnection config)
    {
        try
        {
            // ApiUrl must not be null; a trailing slash is removed so the paths below can start
            // with "/".
            _url = config?.ApiUrl.TrimEnd('/') ?? throw new ArgumentNullException(nameof(config.ApiUrl));
            var apiKey = config?.Token ?? throw new ArgumentNullException(nameof(config.Token));
            _restClient = BuildRestClientDefaultAuthorization(apiKey);
        }
        catch (Exception e)
        {
            // Any configuration error is rewrapped, which keeps the message but drops the original
            // exception type and stack.
            throw new Exception($"Error de configuración: {e.Message}");
        }
    }

    /// <summary>
    /// Basic auth with the API key as user name and an empty password, so the encoded value is
    /// "key:".
    /// </summary>
    private static HttpClient BuildRestClientDefaultAuthorization(string apiKey)
    {
        // username (user-api-key), password (vacío)
        var credentials = string.Format("{0}:{1}", apiKey, string.Empty);

        return new HttpClient()
        {
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))
                )
            }
        };
    }

    /// <summary>
    /// Returns null for a blank card, a 404, null data or a non-numeric cod; throws on any other
    /// status or on malformed JSON.
    /// </summary>
    public long? GetCodigoClienteByNumeroTarjeta(string tarjeta)
    {
        if (string.IsNullOrWhiteSpace(tarjeta))
            return null;

        // The card value is inserted into the path without escaping.
        var url = $"{_url}/api/barcodes/clientes/tarjeta/{tarjeta}";
        var requestMessaje = new HttpRequestMessage(
            HttpMethod.Get,
            url
        );

        // Synchronous send with HttpClient's default timeout; it blocks the caller until the reply
        // arrives.
        var response = _restClient.Send(requestMessaje);
        // A 404 is allowed through, so its body is also parsed and must still be the wrapper JSON.
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        Cliente? cliente = DeserializeZalnomexResponse<Cliente>(response, out string content);

        if (cliente == null)
            return null;

        if (long.TryParse(cliente.cod, out long result))
            return result;

        _logger.Error($"Error al obtener el cliente con tarjeta {tarjeta}. No se pudo convertir el código {cliente.cod} a un número entero. Request: '{requestMessaje}'. Response: '{content}'");
        return null;
    }

    /// <summary>
    /// Mirrors the client lookup, but reads id from the employee record.
    /// </summary>
    public long? GetIdTrabajadorByNumeroTarjeta(string tarjeta)
    {
        if (string.IsNullOrWhiteSpace(tarjeta))
            return null;

        var url = $"{_url}/api/barcodes/trabajadores/tarjeta/{tarjeta}";
        var requestMessaje = new HttpRequestMessage(
            HttpMethod.Get,
            url
        );

        var response = _restClient.Send(requestMessaje);
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        Trabajador? trabajador = DeserializeZalnomexResponse<Trabajador>(response, out string content);

        if (trabajador == null)
            return null;

        if (long.TryParse(trabajador.id, out long result))
            return result;

        _logger.Error($"Error al obtener el trabajador con tarjeta {tarjeta}. No se pudo convertir el código {trabajador.id} a un número entero. Request: '{requestMessaje}'. Response: '{content}'");
        return null;
    }

    /// <summary>
    /// Only 200 is accepted; a missing "init_settings" section, or one that is not an object of
    /// objects, throws with the full request and response.
    /// </summary>
    public Dictionary<string, Dictionary<string, object>> GetInitSettings(string appName)
    {
        var url = $"{_url}/api/management/applications/client/access-right/{appName}/details";
        var requestMessaje = new HttpRequestMessage(
            HttpMethod.Get,
            url
        );

        var response = _restClient.Send(requestMessaje);
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK]);
        var content = GetContentAsString(response.Content);

        try
        {
            var init_settings = JObject.Parse(content)["init_settings"]?.ToObject<Dictionary<string, Dictionary<string, object>>>();
            return init_settings ?? throw new Exception("No se encontró la sección 'init_settings' en la respuesta.");
        }
        catch (Exception e)
        {
            throw new Exception($"Error al procesar init_settings: {e.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    /// <summary>
    /// content is set before parsing, so callers can log the raw body even when data is null.
    /// </summary>
    private static T DeserializeZalnomexResponse<T>(HttpResponseMessage response, out string content)
    {
        content = GetContentAsString(response.Content);
        try
        {
            var zalnomexResponse = JsonConvert.DeserializeObject<ZalnomexGenericResponse<T>>(content);
            // A null or empty body deserializes to null, which makes this dereference throw, and
            // that is then wrapped.
            return zalnomexResponse.data;
        }
        catch (Exception e)
        {
            throw new Exception($"Error al deserilizar la respuesta: {e.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    private static string GetContentAsString(HttpContent content)
    {
        using (var reader = new StreamReader(content.ReadAsStream()))
        {
            return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Reads the body into the message, so the content should not be read again after a failure.
    /// </summary>
    private static void EnsureAllowedStatusCode(HttpResponseMessage response, HttpStatusCode[] allowedStatusCodes)
    {
        if (!allowedStatusCodes.Contains(response.StatusCode))
        {
            throw new Exception ($"Error al obtener la respuesta. Código de estado: {response.StatusCode}. Response: '{GetContentAsString(response.Content)}'");
        }
    }
}
