// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: the browser,
// frame and handler types the project names, with only the members it calls.
namespace CefSharp;

public interface IWebBrowser
{
}

public interface IBrowser
{
}

public interface IBrowserHost
{
    void CloseBrowser(bool forceClose);

    void Invalidate(PaintElementType type);
}

public interface IFrame
{
    bool IsMain { get; }

    bool IsDisposed { get; }

    void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine);
}

public interface IDomNode
{
}

public sealed class JavascriptException
{
}

public interface IRenderProcessMessageHandler
{
    void OnContextCreated(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

    void OnContextReleased(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame);

    void OnFocusedNodeChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IDomNode node);

    void OnUncaughtException(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, JavascriptException exception);
}

public sealed class JavascriptResponse
{
    public bool Success { get; init; }

    public object? Result { get; init; }
}
