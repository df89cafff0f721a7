// Stand-in for the WebView2 browser control, which can't run here: it renders no page. It shows
// the address it was sent to, keeps and logs the scripts it is given in order, and lets a caller
// play the page's part (RaiseWebMessageReceived, RaiseWindowCloseRequested). For a run, each line
// appended to page-messages.txt in the working folder is what the page posts (window.chrome.webview
// .postMessage): it is raised as WebMessageReceived of the browser that navigated last, on its
// control's thread.
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using NLog;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2CreationProperties? CreationProperties { get; set; }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source
        {
            get => CoreWebView2?.Source is { Length: > 0 } source ? new Uri(source) : null;
            set { EnsureCore().Navigate(value?.ToString() ?? "about:blank"); }
        }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null, object? controllerOptions = null)
        {
            // The environment and options are ignored and the task is already complete, whereas
            // WebView2 creates its browser process asynchronously and can fail there.
            EnsureCore();
            return Task.CompletedTask;
        }

        private CoreWebView2 EnsureCore() => CoreWebView2 ??= new CoreWebView2(this);

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(CoreWebView2?.Source ?? "", Font, Brushes.Black, 10, 10);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        /// <summary>
        /// Always this fixed text plus the assembly version; the real call reports the installed
        /// WebView2 Runtime version.
        /// </summary>
        public static string GetAvailableBrowserVersionString() => "stand-in " + typeof(CoreWebView2Environment).Assembly.GetName().Version;
    }

    public class CoreWebView2CreationProperties
    {
        public string? UserDataFolder { get; set; }
    }

    public class CoreWebView2
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        private const string PageMessagesFile = "page-messages.txt";
        private static readonly object _readerLock = new();
        private static Thread? _pageMessagesReader;
        private static CoreWebView2? _lastNavigated;
        private readonly Control _owner;
        private readonly List<string> _scripts = new();

        internal CoreWebView2(Control owner) => _owner = owner;

        public string Source { get; private set; } = "";

        /// <summary>The scripts given to the browser, in order.</summary>
        public IReadOnlyList<string> Scripts => _scripts;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<object>? WindowCloseRequested;

        public void Navigate(string uri)
        {
            Source = uri;
            _logger.Info("WebView2 (stand-in) navega a " + uri);
            _owner.Invalidate();
            _lastNavigated = this;
            lock (_readerLock)
            {
                if (_pageMessagesReader == null)
                {
                    // The lines already in the file when the reader starts are past.
                    _pageMessagesReader = new Thread(ReadPageMessages) { IsBackground = true };
                    _pageMessagesReader.Start(File.Exists(PageMessagesFile) ? new FileInfo(PageMessagesFile).Length : 0L);
                }
            }
            // Raised at once, inside Navigate, and always with success; WebView2 raises it later,
            // after the page has loaded or failed.
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        /// <summary>Plays the whole lines appended to page-messages.txt after the given offset.</summary>
        private static void ReadPageMessages(object start)
        {
            var offset = (long)start;
            while (true)
            {
                Thread.Sleep(100);
                var info = new FileInfo(PageMessagesFile);
                if (!info.Exists || info.Length == offset)
                    continue;
                if (info.Length < offset)
                    offset = 0;
                var bytes = new byte[info.Length - offset];
                using (var stream = new FileStream(PageMessagesFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                {
                    stream.Seek(offset, SeekOrigin.Begin);
                    bytes = bytes.Take(stream.Read(bytes, 0, bytes.Length)).ToArray();
                }
                var end = Array.LastIndexOf(bytes, (byte)'\n');
                if (end < 0)
                    continue;
                offset += end + 1;
                foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
                {
                    var message = line.TrimEnd('\r');
                    var browser = _lastNavigated;
                    if (message.Length == 0 || browser == null)
                        continue;
                    try
                    {
                        _logger.Info("WebView2 (stand-in) mensaje de la página: " + message);
                        browser._owner.BeginInvoke(new Action(() => browser.RaiseWebMessageReceived(message)));
                    }
                    catch (InvalidOperationException ex)
                    {
                        _logger.Warn($"WebView2 (stand-in) mensaje de la página no entregado: {message}: {ex.Message}");
                    }
                }
            }
        }

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Keep(javaScript);

        public Task<string> ExecuteScriptAsync(string javaScript) => Keep(javaScript);

        private Task<string> Keep(string javaScript)
        {
            _scripts.Add(javaScript);
            _logger.Debug("WebView2 (stand-in) script: " + javaScript);
            // No script runs: each call yields the string null, while WebView2's
            // ExecuteScriptAsync returns the script's result as JSON and
            // AddScriptToExecuteOnDocumentCreatedAsync returns an id for the added script.
            return Task.FromResult("null");
        }

        /// <summary>Plays the page's part: what window.chrome.webview.postMessage would send.</summary>
        public void RaiseWebMessageReceived(string webMessageAsJson) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(webMessageAsJson));

        /// <summary>Plays the page's part: what window.close() would do.</summary>
        public void RaiseWindowCloseRequested() => WindowCloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }

        public int HttpStatusCode => IsSuccess ? 200 : 0;

        /// <summary>
        /// A string here; in WebView2 this property is of the enum type CoreWebView2WebErrorStatus.
        /// </summary>
        public string WebErrorStatus => IsSuccess ? "Unknown" : "ConnectionAborted";
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public CoreWebView2WebMessageReceivedEventArgs(string webMessageAsJson) => WebMessageAsJson = webMessageAsJson;

        public string WebMessageAsJson { get; }
    }
}
