/*
 * Polls the update folder on a timer, finds the newest installer named in its listing page and
 * compares it with this program's product version. When the remote version is newer, it posts an
 * UpdateNotificationForm to the UI thread. A one-shot one-minute timer runs the first check and
 * then starts the repeating timer; each check runs on the thread pool and marshals back through
 * the captured synchronization context. Dismissals are kept in memory for one version at a time,
 * and the dialog field keeps at most one dialog open.
 */
using NLog;
using System;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Zalnomex.VentaSmart.Updater;

internal class UpdateService
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly string _updateUrl;
    private readonly string _installerFilename;
    private readonly int _checkEveryMinutes;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// A WinForms timer, so Tick fires on the UI thread; the check itself is moved to the pool.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    private readonly SynchronizationContext _syncContext;
    internal readonly RemoteLogger _remoteLog;
    /// <summary>
    /// Only the latest dismissal is remembered. Dismissing another version replaces it, and both
    /// values reset when the process restarts.
    /// </summary>
    private DateTime? _lastDismissedAt;
    private string? _lastDismissedVersion;
    private const int DismissMinutes = 120;
    private UpdateNotificationForm? _dialog;

    public UpdateService(string updateUrl, string installerFilename, int checkEveryMinutes, SynchronizationContext syncContext)
    {
        _updateUrl = updateUrl.TrimEnd('/');
        _installerFilename = installerFilename;
        _checkEveryMinutes = checkEveryMinutes;
        _syncContext = syncContext;
        // One client serves both the page checks and the RemoteLogger posts, with a 30-second
        // limit per request.
        _httpClient = new HttpClient();
        _httpClient.Timeout = TimeSpan.FromSeconds(30);

        _remoteLog = new RemoteLogger(_updateUrl, _httpClient);

        _timer = new System.Windows.Forms.Timer();
        // The interval is in milliseconds, so the default 20 minutes gives 1,200,000.
        _timer.Interval = _checkEveryMinutes * 60 * 1000;
        // Each tick starts a check on the thread pool and the timer keeps ticking whatever the
        // outcome.
        _timer.Tick += (s, e) => _ = Task.Run(async () => await CheckForUpdateAsync());
    }

    public void Start()
    {
        _logger.Info($"Updater iniciado. Comprobando cada {_checkEveryMinutes} min. URL: {_updateUrl}");
        _remoteLog.Info($"Updater iniciado. CheckEvery={_checkEveryMinutes}min");

        // The first check waits one minute: this timer stops and disposes itself on its first
        // tick, then starts the repeating timer. With the default interval, checks run at 1, 21,
        // 41 minutes and so on.
        System.Windows.Forms.Timer startDelay = new System.Windows.Forms.Timer();
        startDelay.Interval = 60000;
        startDelay.Tick += (s, e) =>
        {
            startDelay.Stop();
            startDelay.Dispose();
            _ = Task.Run(async () => await CheckForUpdateAsync());
            _timer.Start();
        };
        startDelay.Start();
    }

    private async Task CheckForUpdateAsync()
    {
        try
        {
            var currentVersion = AssemblyFile.GetProductVersion() ?? "0.0.0.0";
            _logger.Debug("Comprobando actualizaciones. Version actual: " + currentVersion);

            // The trailing slash requests the folder page itself, and its HTML is what both
            // parsers scan.
            var htmlContent = await _httpClient.GetStringAsync(_updateUrl + "/");

            var remoteVersion = ParseLatestVersion(htmlContent);
            if (string.IsNullOrEmpty(remoteVersion))
            {
                _logger.Debug("No se encontro ningun instalador en la URL de actualizacion.");
                return;
            }

            if (!IsNewerVersion(currentVersion, remoteVersion))
            {
                _logger.Debug($"No hay actualizaciones pendientes para la version {currentVersion} (remota: {remoteVersion})");
                return;
            }

            // This runs after the version comparison, so a dismissed version is offered again at
            // the first check more than 120 minutes after the dismissal.
            if (IsDismissed(remoteVersion))
            {
                _logger.Debug("Actualizacion " + remoteVersion + " descartada temporalmente.");
                return;
            }

            string? installerUrl = ParseDownloadUrl(htmlContent, remoteVersion);
            // If no usable link is found, the URL is built from the naming pattern. For example,
            // installer name Setup and version 1.2.3 give UpdateUrl/Setup-v1.2.3.exe.
            installerUrl = installerUrl ?? $"{_updateUrl}/{_installerFilename}-v{remoteVersion}.exe";

            _logger.Info($"*** Nueva version disponible: {remoteVersion} (actual: {currentVersion}) ***");
            _logger.Info("URL de descarga: " + installerUrl);
            _remoteLog.Info($"Nueva version disponible: {remoteVersion} (actual: {currentVersion}). URL: {installerUrl}");

            // This method runs on a pool thread and forms must be created on the UI thread, so the
            // dialog is queued there with Post.
            _syncContext.Post(_ =>
            {
                ShowUpdateDialog(currentVersion, remoteVersion, installerUrl);
            }, null);
        }
        catch (Exception ex)
        {
            // Any failure, including a request timeout, is logged, and the next tick tries again.
            _logger.Warn(ex, "Error al comprobar actualizaciones.");
            _remoteLog.Error("Error al comprobar actualizaciones: " + ex.Message);
        }
    }

    internal string? ParseLatestVersion(string htmlContent)
    {
        // Matches names such as Setup-v1.2.3.exe anywhere in the page, ignoring case. The
        // installer name is escaped so a character like '.' in it matches literally.
        var pattern = Regex.Escape(_installerFilename) + @"-v([\d.]+)\.exe";
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        var matches = regex.Matches(htmlContent);

        string? bestVersion = null;
        Version? bestVersionObj = null;

        foreach (Match match in matches)
        {
            var versionStr = match.Groups[1].Value;
            // Captures that Version cannot parse, such as a single "7" or "1.2." with a trailing
            // dot, are skipped.
            if (Version.TryParse(versionStr, out var version))
            {
                // The comparison is numeric, so 1.10.0 beats 1.9.0, and on a tie the first match
                // is kept. The original string is returned so the link search uses its exact
                // spelling.
                if (bestVersionObj == null || version > bestVersionObj)
                {
                    bestVersionObj = version;
                    bestVersion = versionStr;
                }
            }
        }

        return bestVersion;
    }

    internal string? ParseDownloadUrl(string htmlContent, string version)
    {
        var escapedFilename = Regex.Escape(_installerFilename);
        var escapedVersion = Regex.Escape(version);
        // Takes the first double-quoted href that ends in the exact installer name and version.
        // Single-quoted or unquoted links give null.
        var pattern = $@"href\s*=\s*""([^""]*{escapedFilename}-v{escapedVersion}\.exe)""";
        var regex = new Regex(pattern, RegexOptions.IgnoreCase);
        var match = regex.Match(htmlContent);

        if (match.Success)
        {
            var href = match.Groups[1].Value;
            // Only a link on the update server itself is taken; any other falls back to the
            // update folder.
            if (href.StartsWith("http://") || href.StartsWith("https://"))
            {
                return IsUpdateServer(new Uri(href)) ? href : null;
            }
            try
            {
                var uri = new Uri(new Uri(_updateUrl.TrimEnd('/') + "/"), href);
                return IsUpdateServer(uri) ? uri.AbsoluteUri : null;
            }
            catch
            {
                // A malformed href throws in the Uri constructor and gives null, which leaves the
                // built fallback URL in use.
                return null;
            }
        }

        return null;
    }

    /// <summary>
    /// Compares scheme, host and port, so http and https on the same host count as different
    /// servers.
    /// </summary>
    private bool IsUpdateServer(Uri uri) => uri.GetLeftPart(UriPartial.Authority) == new Uri(_updateUrl).GetLeftPart(UriPartial.Authority);

    /// <summary>
    /// Returns false when either string fails to parse, so an unparsable value never triggers an
    /// update. Equal versions also return false.
    /// </summary>
    internal bool IsNewerVersion(string currentVersion, string remoteVersion)
    {
        return Version.TryParse(currentVersion, out var current) &&
               Version.TryParse(remoteVersion, out var remote) &&
               remote > current;
    }

    private bool IsDismissed(string version)
    {
        // Only the exact dismissed version is held back; dismissing 1.2.3 does not hide 1.2.4.
        if (_lastDismissedVersion != version)
            return false;
        if (!_lastDismissedAt.HasValue)
            return false;
        // Measured in local time from the moment of the dismissal click.
        return (DateTime.Now - _lastDismissedAt.Value).TotalMinutes < DismissMinutes;
    }

    public void DismissVersion(string version)
    {
        _lastDismissedVersion = version;
        _lastDismissedAt = DateTime.Now;
        _logger.Info($"Usuario descarto la actualizacion a version {version}. Se recordara en {DismissMinutes} min.");
        _remoteLog.Info($"Usuario descarto actualizacion a v{version}. Reintento en {DismissMinutes}min");
    }

    private void ShowUpdateDialog(string currentVersion, string newVersion, string installerUrl)
    {
        // One dialog at a time: a check while it is still open offers nothing new.
        if (_dialog != null && !_dialog.IsDisposed)
            return;
        // This is reached only through the posted callback, so _dialog is touched only on the UI
        // thread. The service passes itself so the form can record dismissals and use its remote
        // logger.
        _dialog = new UpdateNotificationForm(currentVersion, newVersion, installerUrl, this);
        _dialog.Show();
    }
}
