// Stand-in for the central Zalnomex API that every program calls, for running the programs here.
// Start: dotnet run --project stubs/ZalnomexApi -- --urls http://127.0.0.1:5080
// Its answers come from data.json beside it (or the file given with --data); its working folder
// holds updates/ (the installers the Updater is offered) and received/, where what the programs
// post is kept for a run to read.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var root = Directory.GetCurrentDirectory();
var updates = Path.Combine(root, "updates");
var received = Path.Combine(root, "received");
Directory.CreateDirectory(updates);
Directory.CreateDirectory(received);

var data = JsonNode.Parse(File.ReadAllText(app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!;
var authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(data["token"]!.GetValue<string>() + ":"));

// Every /api call needs the Basic token of data.json.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api") && context.Request.Headers.Authorization.ToString() != authorization)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next();
});

JsonArray List(string kind, string cn) => data[kind]?[cn]?.AsArray() ?? new JsonArray();

JsonNode? Find(string list, string key, string value) =>
    data[list]?.AsArray().FirstOrDefault(item => item?[key]?.GetValue<string>() == value);

IResult Wrapped(JsonNode? item) => item == null
    ? Results.Json(new JsonObject { ["data"] = null }, statusCode: 404)
    : Results.Json(new JsonObject { ["data"] = item.DeepClone() });

void Keep(string file, string line) =>
    File.AppendAllText(Path.Combine(received, file), line + Environment.NewLine);

app.MapGet("/api/management/applications/client/access-right/{appName}/details", (string appName) =>
    data["applications"]?[appName] is JsonNode application ? Results.Json(application) : Results.NotFound());
app.MapGet("/api/barcodes/clientes/tarjeta/{tarjeta}", (string tarjeta) => Wrapped(Find("clientes", "tarjeta", tarjeta)));
app.MapGet("/api/barcodes/trabajadores/tarjeta/{tarjeta}", (string tarjeta) => Wrapped(Find("trabajadores", "tarjeta", tarjeta)));
// Recommendations: the lists of data.json by national code; the check says which of them have items.
app.MapGet("/api/recomendaciones/check/codigo-nacional/{cn}", (string cn) =>
    List("sustitutivas", cn).Count == 0 && List("cruzadas", cn).Count == 0
        ? Wrapped(null)
        : Wrapped(new JsonObject { ["sustitutiva"] = List("sustitutivas", cn).Count > 0, ["ventaCruzada"] = List("cruzadas", cn).Count > 0 }));
app.MapGet("/api/recomendaciones/sustituciones/codigo-nacional/{cn}", (string cn) =>
    List("sustitutivas", cn).Count > 0 ? Results.Json(List("sustitutivas", cn)) : Results.NotFound());
app.MapGet("/api/recomendaciones/ventas-cruzadas/codigo-nacional/{cn}", (string cn) =>
    List("cruzadas", cn).Count > 0 ? Results.Json(List("cruzadas", cn)) : Results.NotFound());
app.MapGet("/api/barcodes/promociones-campanias/codigo-nacional/{cn}", (string cn) =>
    data["promociones_habilitadas"]?.GetValue<bool>() != true ? Results.StatusCode(403) : Wrapped(data["promociones"]?[cn]));
app.MapPost("/api/management/applications/client/instances/notify", async (HttpRequest request) =>
{
    Keep("instancias.txt", await new StreamReader(request.Body).ReadToEndAsync());
    return Results.NoContent();
});
app.MapGet("/api/configuracion/cliente", () => Results.Json(data["configuracion_cliente"]));
app.MapPost("/api/recomendaciones/estadisticas/venta", async (HttpRequest request) =>
{
    Keep("estadisticas.txt", await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Ok();
});

// The update folder: a listing that links every file in updates/, the files, and the remote log.
app.MapGet("/updates/", () => Results.Content(
    "<html><body>" + string.Concat(Directory.GetFiles(updates).Select(Path.GetFileName).Order()
        .Select(f => $"<a href=\"{WebUtility.HtmlEncode(f)}\">{WebUtility.HtmlEncode(f)}</a><br>\n")) + "</body></html>",
    "text/html"));
app.MapGet("/updates/{file}", (string file) =>
    File.Exists(Path.Combine(updates, Path.GetFileName(file)))
        ? Results.File(Path.Combine(updates, Path.GetFileName(file)), "application/octet-stream")
        : Results.NotFound());
app.MapPost("/updates/api/log.php", async (HttpRequest request) =>
{
    Keep("update-log.txt", await new StreamReader(request.Body).ReadToEndAsync());
    return Results.Ok();
});

app.Run();
