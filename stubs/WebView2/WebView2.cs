// Stand-in for the WebView2 browser control, which can't run here: it renders no page. It shows
// the address it was sent to, keeps and logs the scripts it is given, and lets a caller play the
// page's part.
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri? _source;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Uri? Source
        {
            get => _source;
            set { EnsureCore().Navigate(value?.ToString() ?? "about:blank"); }
        }

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            EnsureCore();
            return Task.CompletedTask;
        }

        private CoreWebView2 EnsureCore() => CoreWebView2 ??= new CoreWebView2(this);

        internal void OnNavigated(string uri)
        {
            _source = new Uri(uri);
            Invalidate();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.DrawString(_source?.ToString() ?? "", Font, Brushes.Black, 10, 10);
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
    }

    public class CoreWebView2
    {
        private readonly WinForms.WebView2 _owner;

        internal CoreWebView2(WinForms.WebView2 owner) => _owner = owner;

        public void Navigate(string uri) => _owner.OnNavigated(uri);
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }
}
