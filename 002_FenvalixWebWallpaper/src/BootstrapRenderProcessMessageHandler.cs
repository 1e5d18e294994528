/*
 * Runs a bootstrap script in every new JavaScript context of the top-level frame, so it runs again
 * after each navigation or reload. The other render-process notifications are accepted and
 * ignored.
 */
using CefSharp;

namespace Fenvalix.WebWallpaper;

internal sealed class BootstrapRenderProcessMessageHandler : IRenderProcessMessageHandler
{
    private readonly string bootstrapScript;

    public BootstrapRenderProcessMessageHandler(string bootstrapScript)
    {
        // A null script is rejected here, so OnContextCreated never passes null to the frame.
        this.bootstrapScript = bootstrapScript ?? throw new ArgumentNullException(nameof(bootstrapScript));
    }

    public void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
    {
        // Iframes are skipped, and so is a frame that is already being torn down.
        if (frame.IsMain && !frame.IsDisposed)
        {
            frame.ExecuteJavaScriptAsync(bootstrapScript, "fenvalix-webwallpaper-bootstrap.js", 1);
        }
    }

    public void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame)
    {
    }

    public void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node)
    {
    }

    public void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception)
    {
    }
}
