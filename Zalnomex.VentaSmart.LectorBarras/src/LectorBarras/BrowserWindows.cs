using Microsoft.Web.WebView2.WinForms;

namespace Zalnomex.VentaSmart.LectorBarras;

/// <summary>
/// Window that shows one page in a WebView2. Closing it only hides it, so the same window and its
/// loaded page are reused when it is opened again.
/// </summary>
internal class BrowserWindows : Form
{
    private readonly WebView2 _browser = new() { Dock = DockStyle.Fill };

    public BrowserWindows()
    {
        Text = "Zalnomex::VentaSmart";
        Controls.Add(_browser);
    }

    public async Task NavigateAsync(string url)
    {
        await _browser.EnsureCoreWebView2Async();
        _browser.CoreWebView2!.Navigate(url);
    }

    public string? GetCurrentUrl() => _browser.Source?.ToString();

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnFormClosing(e);
    }
}
