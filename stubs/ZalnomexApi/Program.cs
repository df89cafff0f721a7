// Stand-in for the central Zalnomex API that every program calls, for running the programs here.
// Start: dotnet run --project stubs/ZalnomexApi -- --urls http://127.0.0.1:5080
// Its working folder holds updates/ (the installers the Updater is offered) and received/, where
// what the programs post is kept for a run to read.
using System.Net;

var app = WebApplication.CreateBuilder(args).Build();
var root = Directory.GetCurrentDirectory();
var updates = Path.Combine(root, "updates");
var received = Path.Combine(root, "received");
Directory.CreateDirectory(updates);
Directory.CreateDirectory(received);

void Keep(string file, string line) =>
    File.AppendAllText(Path.Combine(received, file), line + Environment.NewLine);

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
