/*
 * Shows and hides browser windows. Opening brings the target window forward, maximized and
 * focused; closing hides it and can first blank its page.
 */
namespace Zalnomex.VentaSmart.LectorBarras;

internal static class WindowBrowserHandler
{
    internal static void CloseWindowBrowser(BrowserWindows browser)
    {
        browser.Hide();
    }

    internal static void CloseWindowBrowser(BrowserWindows browser, bool cachingUrl)
    {
        if (!cachingUrl)
        {
            // Without caching, the window is sent to about:blank so its page is not kept. The
            // navigation is started but not awaited.
            browser.NavigateAsync("about:blank");
        }

        browser.Hide();
    }

    internal static void OpenWindowBrowser(BrowserWindows browser, string url, BrowserWindows hidden, bool refresh = true)
    {
        // The other window's TopMost is cleared and set again after the target's is set, so both
        // windows end up topmost.
        hidden.TopMost = false;
        browser.TopMost = true;
        hidden.TopMost = true;

        if (refresh)
        {
            browser.NavigateAsync(url);
        }
        else
        {
            // When refresh is false, the window navigates only if its current URL is missing or
            // different, so a page that is already loaded is kept.
            if (browser.GetCurrentUrl() == null || browser.GetCurrentUrl() != url)
            {
                browser.NavigateAsync(url);
            }
        }

        browser.Visible = true;
        browser.WindowState = FormWindowState.Maximized;
        browser.Show();
        browser.Activate();
    }
}
