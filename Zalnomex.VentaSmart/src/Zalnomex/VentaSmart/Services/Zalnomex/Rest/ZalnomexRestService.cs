/*
 * Calls the Zalnomex REST API synchronously over one HttpClient, whose default Authorization
 * header carries Basic credentials built from the configured token. Each API method builds a URL
 * under the trimmed base URL, sends it with the blocking HttpClient.Send, checks the status
 * against a per-call allow list and then reads the body. Enveloped responses go through
 * DeserializeZalnomexResponse, which keeps only the data member, while the recommendation lists
 * and client settings are read from the root of the JSON. Allowed "no data" statuses such as 404
 * become empty or null results, and other failures raise an Exception whose message carries the
 * status, request and body text.
 */
using NLog;
using Zalnomex.VentaSmart.Configuration;
using Zalnomex.VentaSmart.Version;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Zalnomex.VentaSmart.Services.Zalnomex.Rest;

/// <summary>
/// Servicio REST para interactuar con Zalnomex API
/// </summary>
public class ZalnomexRestService : IZalnomexService
{
    #region Properties / Fields

    // url de la cual cuelgan los endpoints
    private readonly String _url;

    // Múltiples consultas.
    private readonly HttpClient _restClient;

    private readonly Logger _logger = LogManager.GetCurrentClassLogger();

    #endregion

    /// <summary>
    /// Any configuration problem is rethrown as a plain Exception that carries only the inner
    /// message, so the original exception type is not passed on.
    /// </summary>
    public ZalnomexRestService(ApiConnection config)
    {
        try
        {
            // A null config makes the whole chain null and throws ArgumentNullException. TrimEnd
            // lets the endpoints append "/api/..." without a double slash when the base ends in
            // '/'.
            _url = config?.ApiUrl.TrimEnd('/') ?? throw new ArgumentNullException(nameof(config.ApiUrl));
            var apikey = config?.Token ?? throw new ArgumentNullException(nameof(config.Token));
            _restClient = BuildRestClientDefaultAuthorization(apikey);
        }
        catch (Exception e)
        {
            throw new Exception($"Error de configuración: {e.Message}");
        }
    }

    #region Private Methods

    /// <summary>
    /// The key is sent as the user name with an empty password. Example: "abc" becomes "abc:" and
    /// the header value "Basic YWJjOg==". Being a default header, it goes on every request this
    /// client sends.
    /// </summary>
    private static HttpClient BuildRestClientDefaultAuthorization(string apiKey)
    {
        var byteArray = Encoding.UTF8.GetBytes($"{apiKey}:{string.Empty}");
        return new HttpClient
        {
            DefaultRequestHeaders =
            {
                Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(byteArray))
            }
        };
    }

    // Obtiene el contenido de la respuesta como string
    private static string GetContentAsString(HttpContent content)
    {
        // Reads the body synchronously through ReadAsStream, matching the blocking Send calls. The
        // reader is disposed when the method returns.
        using var stream = new StreamReader(content.ReadAsStream());
        return stream.ReadToEnd();
    }
    // Comprueba que el código de estado de la respuesta sea el esperado
    private static void EnsureAllowedStatusCode(HttpResponseMessage response, HttpStatusCode[] allowedStatusCodes)
    {
        // Any status outside the list throws, with the body text included, before any
        // deserialization is attempted.
        if (!allowedStatusCodes.Contains(response.StatusCode))
        {
            throw new Exception($"Error al obtener la respuesta. Código de estado: {response.StatusCode}. Response: '{GetContentAsString(response.Content)}'");
        }
    }

    /// <summary>
    /// content is filled in before parsing so that callers can log it. A parse failure is rethrown
    /// with the status, the request and the body added.
    /// </summary>
    private static T? DeserializeZalnomexResponse<T>(HttpResponseMessage response, out string content)
    {
        content = GetContentAsString(response.Content);
        try
        {
            // Zalnomex wraps its payload in a generic envelope and only its data member is
            // returned. A null body or a missing data field gives null, not an exception.
            return JsonConvert.DeserializeObject<ZalnomexGenericResponse<T>>(content).data;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al deserilizar la respuesta: {ex.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }
    /// <summary>
    /// Takes the same out-parameter and error wrapping as DeserializeZalnomexResponse.
    /// </summary>
    private static T? DeserializeResponse<T>(HttpResponseMessage response, out string content)
    {
        content = GetContentAsString(response.Content);
        try
        {
            // Unlike DeserializeZalnomexResponse, this expects the payload at the root of the JSON
            // with no envelope; the substitute and cross-sale lists use it.
            return JsonConvert.DeserializeObject<T>(content);
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al deserilizar la respuesta: {ex.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    #endregion

    #region API Methods

    /// <summary>
    /// Never returns null on the paths shown. A blank code, a 404 and an envelope with null data
    /// all give both flags false, so callers treat "no recommendation" and "not found" alike.
    /// Statuses other than 200 and 404 throw.
    /// </summary>
    public CheckRecomendacion? CheckRecomendacionByCodigoNacioanal(string codigoNacional)
    {
        // Returns without any request when the code is null, empty or whitespace.
        if (string.IsNullOrWhiteSpace(codigoNacional)) return new CheckRecomendacion { sustitutiva = false, ventaCruzada = false };

        var endPoint = $"{_url}/api/recomendaciones/check/codigo-nacional/{codigoNacional}";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        // Comprobamos si el código nacional no ha sido encontrado
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Trace($"404 : No existe recomendación para el código nacional '{codigoNacional}'");
            return new CheckRecomendacion { sustitutiva = false, ventaCruzada = false };
        }

        var checkRecomendacion = DeserializeZalnomexResponse<CheckRecomendacion>(response, out var content);
        if (checkRecomendacion == null)
        {
            _logger.Error($"Error al obtener la respuesta de la API de Zalnomex. Código de estado: {response.StatusCode}. Response: '{content}'");
            return new CheckRecomendacion { sustitutiva = false, ventaCruzada = false };
        }

        _logger.Trace($"200 : Datos de recomendación para el código nacional '{codigoNacional}' : '{content}'");
        return checkRecomendacion;
    }

    /// <summary>
    /// Returns null for a blank code, for 404, for 403 (promotions not enabled for the pharmacy)
    /// and for an envelope with no data. Only a 200 with data yields a PromocionMedicamento, and
    /// any other status throws.
    /// </summary>
    public PromocionMedicamento? CheckPromocionByCodigoNacioanal(string codigoNacional)
    {
        if (string.IsNullOrWhiteSpace(codigoNacional)) return null;

        var endPoint = $"{_url}/api/barcodes/promociones-campanias/codigo-nacional/{codigoNacional}";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound, HttpStatusCode.Forbidden]);

        // Comprobamos si el código nacional no ha sido encontrado
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Trace($"404 : No existe promoción para el código nacional '{codigoNacional}'");
            return null;
        }
        if (response.StatusCode == HttpStatusCode.Forbidden)
        {
            _logger.Trace($"403 : La farmacia no tiene habilitado promociones en la API'");
            return null;
        }

        var promocionMedicamento = DeserializeZalnomexResponse<PromocionMedicamento>(response, out var content);
        if (promocionMedicamento == null)
        {
            _logger.Error($"Error al obtener la respuesta de la API de Zalnomex. Código de estado: {response.StatusCode}. Response: '{content}'");
            return null;
        }

        _logger.Trace($"200 : Datos de recomendación para el código nacional '{codigoNacional}' : '{content}'");
        return promocionMedicamento;
    }

    /// <summary>
    /// Only 200 is accepted. The body is read directly as ConexionClienteGeneric, without the data
    /// envelope.
    /// </summary>
    public ConexionClienteGeneric? GetConexionCliente()
    {
        // GET /api/configuracion/cliente
        var endPointConexion = $"{_url}/api/configuracion/cliente";

        var message = new HttpRequestMessage(HttpMethod.Get, endPointConexion);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK]);

        var content = GetContentAsString(response.Content);

        try
        {
            var conexion = JsonConvert.DeserializeObject<ConexionClienteGeneric>(content);
            // This exception is caught by the catch below, so the caller sees it wrapped together
            // with the status and body text, just like a parse error.
            if (conexion == null || string.IsNullOrEmpty(conexion.localServer)) 
                throw new Exception($"Los datos de conexión no están completos'");
            return conexion;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al deserilizar la respuesta: {ex.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    /// <summary>
    /// Uses the same endpoint as GetConexionCliente but reads the body as ConexionClienteUnycopWin,
    /// with pathFicheros as the required field.
    /// </summary>
    public ConexionClienteUnycopWin? GetConexionClienteUnycopWin()
    {
        // GET /api/configuracion/cliente
        var endPoint = $"{_url}/api/configuracion/cliente";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK]);

        var content = GetContentAsString(response.Content);

        try
        {
            var conexion = JsonConvert.DeserializeObject<ConexionClienteUnycopWin>(content);
            // An empty pathFicheros is reported and wrapped in the same way as an incomplete
            // generic connection.
            if (conexion == null || string.IsNullOrEmpty(conexion.pathFicheros))
                throw new Exception($"Los datos de conexión no están completos'");
            return conexion;
        }
        catch (Exception ex)
        {
            throw new Exception($"Error al deserilizar la respuesta: {ex.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    /// <summary>
    /// Devuelve la lista emparejada de sustitutivas de un producto en la API a través su código nacional
    /// </summary>
    /// <param name="codigoNacional"></param>
    /// <returns></returns>
    /// <exception cref="Exception"></exception>
    public List<object> GetSustitutivasAsync(string codigoNacional)
    {
        // Runs synchronously on the calling thread, and a blank code returns an empty list without
        // any request.
        if (string.IsNullOrWhiteSpace(codigoNacional)) return [];

        // GET /api/recomendaciones/sustituciones/codigo-nacional/:cn
        var sw = Stopwatch.StartNew();
        var endPointSistfarma = $"{_url}/api/recomendaciones/sustituciones/codigo-nacional/{codigoNacional}";
        var message = new HttpRequestMessage(HttpMethod.Get, endPointSistfarma);
        // swRest times only Send, while sw also covers the status check and parsing. sw is read
        // only on the success path.
        var swRest = Stopwatch.StartNew();
        var response = _restClient.Send(message);
        swRest.Stop();
        _logger.Info($"GET {endPointSistfarma} Tiempo de respuesta: {swRest.ElapsedMilliseconds} ms");

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        // Comprobamos si el código nacional no ha sido encontrado
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Debug($"404 : No existen sustitutivas para el código nacional '{codigoNacional}'");
            return [];
        }

        // Json.NET turns each element of the root array into a JToken-based dynamic object. A body
        // that is not a JSON array throws through DeserializeResponse.
        var sustitutivas = DeserializeResponse<List<dynamic>>(response, out var content);
        if (sustitutivas == null)
        {
            _logger.Debug($"Error al obtener sustitutivas. Código de estado: {response.StatusCode}. Response: '{content}'");
            return [];
        }

        sw.Stop();
        _logger.Debug($"200 : Sustitutivas en {sw.ElapsedMilliseconds}ms para el código nacional '{codigoNacional}' : '{content}'");

        return sustitutivas;
    }

    public List<dynamic> GetVentasCruzadasAsync(string codigoNacional)
    {
        // Same flow as GetSustitutivasAsync for the cross-sale endpoint. It returns List<dynamic>,
        // and a blank code, a 404 or a null parse gives a new empty list.
        if (string.IsNullOrWhiteSpace(codigoNacional)) return new List<dynamic>();

        // GET /api/recomendaciones/ventas-cruzadas/codigo-nacional/:cn
        var sw = Stopwatch.StartNew();
        var endPointSistfarma = $"{_url}/api/recomendaciones/ventas-cruzadas/codigo-nacional/{codigoNacional}";
        var message = new HttpRequestMessage(HttpMethod.Get, endPointSistfarma);
        var swRest = Stopwatch.StartNew();
        var response = _restClient.Send(message);
        swRest.Stop();
        _logger.Info($"GET {endPointSistfarma} Tiempo de respuesta: {swRest.ElapsedMilliseconds} ms");

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        // Comprobamos si el código nacional no ha sido encontrado
        if (response.StatusCode == HttpStatusCode.NotFound)
        {
            _logger.Debug($"404 : No existen ventas cruzadas para el código nacional '{codigoNacional}'");
            return new List<dynamic>();
        }

        // Reads the list from the root of the JSON, like the substitutes, so the data envelope
        // does not apply here.
        var ventasCruzadas = DeserializeResponse<List<dynamic>>(response, out var content);
        if (ventasCruzadas == null)
        {
            _logger.Debug($"Error al obtener cruzadas. Código de estado: {response.StatusCode}. Response: '{content}'");
            return new List<dynamic>();
        }

        sw.Stop();
        _logger.Debug($"200 : Cruzadas en {sw.ElapsedMilliseconds}ms para el código nacional '{codigoNacional}' : '{content}'");

        return ventasCruzadas;
    }

    /// <summary>
    /// Only 204 No Content is accepted, so a 200 response would throw. The body is an anonymous
    /// object, so the JSON keys are the lowercase names shown.
    /// </summary>
    public void NotifiyCurrentApplication(ApplicationInstanceInfo appInfo)
    {
        // POST /api/management/applications/client/instances/notify
        var endPointSistfarma = $"{_url}/api/management/applications/client/instances/notify";
        var message = new HttpRequestMessage(HttpMethod.Post, endPointSistfarma);
        var messageContent = JsonConvert.SerializeObject(new
        {
            name = appInfo.Name,
            version = appInfo.Version,
            ip = appInfo.IP,
            hostname = appInfo.Hostname,
            erp = appInfo.ERP
        });
        // Sets the JSON media type and UTF-8 charset on the request body.
        message.Content = new StringContent(messageContent, Encoding.UTF8, "application/json");
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.NoContent]);
    }

    /// <summary>
    /// Comprueba los derechos de acceso a la aplicacion para la API
    /// para devolver la zona de init_settings
    /// </summary>
    /// <param name="appName"></param>
    /// <returns></returns>
    public Dictionary<string, Dictionary<string, dynamic>>? GetInitSettings(string appName)
    {
        // GET /api/management/applications/client/access-right/{appName}/details
        var endPoint = $"{_url}/api/management/applications/client/access-right/{appName}/details";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);
        // Only 200 is accepted. The body is then parsed as a plain JSON object, and only its
        // init_settings member is kept.
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK]);

        var content = GetContentAsString(response.Content);
        try
        {
            // Deserializar solo la sección 'init_settings'
            var jsonObject = JObject.Parse(content);

            // JToken para acceder con indexadores (json["mi_clave"])
            var initSettingsToken = jsonObject["init_settings"];

            // Each init_settings entry must itself be an object. Example:
            // {"init_settings":{"popup":{"width":400}}} gives the key popup mapping to width 400,
            // while a scalar at the first level makes ToObject throw.
            var initSettings = initSettingsToken?.ToObject<Dictionary<string, Dictionary<string, dynamic>>>();

            // A missing section leaves the token null and throws here, and the catch below wraps
            // it with the status and body.
            if (initSettings == null) throw new Exception("No se encontró la sección 'init_settings' en la respuesta.");
            return initSettings;
        }
        catch(Exception ex)
        {
            throw new Exception($"Error al procesar init_settings: {ex.Message}. Código de estado: {response.StatusCode}. Request: '{response.RequestMessage}'. Response: '{content}'");
        }
    }

    /// <summary>
    /// A 404 is allowed but is not handled separately. Its body also goes to
    /// DeserializeZalnomexResponse, and null is returned when the envelope has no data. cod must be
    /// an integer string: "1050" gives 1050, while "A1" is logged and gives null.
    /// </summary>
    public long? GetCodigoClienteByNumeroTarjeta(string tarjeta)
    {
        if (string.IsNullOrWhiteSpace(tarjeta)) return null;

        // GET /api/barcodes/clientes/tarjeta/:numTarjeta
        var endPoint = $"{_url}/api/barcodes/clientes/tarjeta/{tarjeta}";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        // Any status other than 200 or 404 has already thrown, so only those two bodies reach the
        // envelope parsing.
        var cliente = DeserializeZalnomexResponse<Cliente>(response, out var content);
        if (cliente == null)
        {
            return null;
        }
        
        if(long.TryParse(cliente.cod, out var codigoCliente))
        {
            return codigoCliente;
        }
        else
        {
            _logger.Error($"Error al obtener el cliente con tarjeta {tarjeta}. No se pudo convertir el código {cliente.cod} a un número entero. Request: '{message}'. Response: '{content}'");
            return null;
        }
    }

    /// <summary>
    /// Same flow as GetCodigoClienteByNumeroTarjeta, but against the workers endpoint and with the
    /// id field as the number to parse.
    /// </summary>
    public long? GetIdTrabajadorByNumeroTarjeta(string tarjeta)
    {
        if (string.IsNullOrWhiteSpace(tarjeta)) return null;

        // GET /api/barcodes/trabajadores/tarjeta/:numTarjeta
        var endPoint = $"{_url}/api/barcodes/trabajadores/tarjeta/{tarjeta}";

        var message = new HttpRequestMessage(HttpMethod.Get, endPoint);
        var response = _restClient.Send(message);

        // Comprobamos el código de estado de la respuesta
        EnsureAllowedStatusCode(response, [HttpStatusCode.OK, HttpStatusCode.NotFound]);

        var trabajador = DeserializeZalnomexResponse<Trabajador>(response, out var content);
        // An envelope whose data is null, such as one from a 404 body, yields null without
        // logging.
        if (trabajador is null) return null;
        if(long.TryParse(trabajador.id, out var idTrabajador))
        {
            return idTrabajador;
        }
        else
        {
            _logger.Error($"Error al obtener el trabajador con tarjeta {tarjeta}. No se pudo convertir el código {trabajador.id} a un número entero. Request: '{message}'. Response: '{content}'");
            return null;
        }
    }
    #endregion
}
