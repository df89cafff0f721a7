/*
 * Starts the API server program from the repository's stubs folder as a child dotnet process. It
 * listens on a free loopback port and runs in a new temp folder. The data file is either the
 * repository's data.json or the given JSON, written into that folder. The constructor returns only
 * once the port accepts TCP connections. Tests read what the server recorded through Received, and
 * Dispose kills the process and deletes the folder.
 */
using System.Diagnostics;
using System.Net.Sockets;

/// <summary>
/// The API stand-in of stubs/ZalnomexApi, started on a free port of 127.0.0.1 in a folder of its
/// own, answering from the given data file (its shipped data.json by default).
/// </summary>
public sealed class ApiStandIn : IDisposable
{
    private readonly Process _process;

    /// <summary>
    /// Computed once per process by climbing up from the test binaries' folder.
    /// </summary>
    public static string RepoRoot { get; } = FindRepoRoot();

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "zvs-api-" + Guid.NewGuid().ToString("N"));

    public string Url { get; }

    public ApiStandIn(string? dataJson = null)
    {
        Directory.CreateDirectory(Folder);
        // Binding to port 0 makes the OS choose a free port. The listener is stopped at once so
        // the child process can bind the same number.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        var data = Path.Combine(RepoRoot, "stubs/ZalnomexApi/data.json");
        // With null, the repository's data file is used in place. Otherwise the given JSON is
        // written into this instance's own folder, so the repository copy is never changed.
        if (dataJson != null)
        {
            data = Path.Combine(Folder, "data.json");
            File.WriteAllText(data, dataJson);
        }
        // The folder is the working directory, and Received looks for the server's files under it.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(RepoRoot, "stubs/ZalnomexApi/bin/Debug/net10.0/ZalnomexApi.dll")}\" --urls {Url} --data \"{data}\"")
        {
            WorkingDirectory = Folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Output is redirected and drained by an empty handler so the child never blocks on a full
        // output pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        // Polls IsUp every 200 ms for up to 30 seconds.
        if (!ProgramRun.WaitFor(IsUp, 30)) throw new Exception("API stand-in did not start");
    }

    /// <summary>config.ini's [API] section for this stand-in.</summary>
    public string ApiSection => $"[API]\nApiUrl={Url}\nToken=token-local\nPopupUrl={Url}/web/popup\n";

    /// <summary>
    /// Gives an empty string, never null, while the server has not written that file, so callers
    /// can call Contains on it at once.
    /// </summary>
    public string Received(string file) =>
        File.Exists(Path.Combine(Folder, "received", file)) ? File.ReadAllText(Path.Combine(Folder, "received", file)) : "";

    /// <summary>
    /// The server counts as up as soon as a TCP connect succeeds. A refused connect surfaces as
    /// SocketException and means not yet.
    /// </summary>
    private bool IsUp()
    {
        try
        {
            using var client = new TcpClient();
            client.Connect("127.0.0.1", new Uri(Url).Port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    private static string FindRepoRoot()
    {
        // Climbs until a folder holds VentaSmart.slnx. TrimEnd('/') is needed because
        // GetDirectoryName of a path with a trailing slash returns that same folder.
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "VentaSmart.slnx"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'))!;
        return folder;
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException for a process that has already exited. The folder
        // delete ignores IOException, such as files still held open.
        try { _process.Kill(); } catch (InvalidOperationException) { }
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
