// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: an offscreen
// browser with no engine behind it. Loading a page runs through its load events and script
// context without fetching anything, scripts evaluate to an empty success, and a repaint delivers a
// blank frame of the browser's size.
using System.Drawing;
using System.Runtime.InteropServices;

namespace CefSharp.OffScreen;

public sealed class CefSettings
{
    public bool WindowlessRenderingEnabled { get; set; }

    public LogSeverity LogSeverity { get; set; }
}

public sealed class ChromiumWebBrowser : IWebBrowser, IBrowser, IBrowserHost, IDisposable
{
    private readonly MainFrame mainFrame = new();

    /// <summary>
    /// The project always creates the browser itself, through CreateBrowserAsync or CreateBrowser.
    /// </summary>
    public ChromiumWebBrowser(string address, BrowserSettings? browserSettings = null, bool automaticallyCreateBrowser = true)
    {
    }

    public event EventHandler<OnPaintEventArgs>? Paint;

    public event EventHandler<FrameLoadStartEventArgs>? FrameLoadStart;

    public event EventHandler<FrameLoadEndEventArgs>? FrameLoadEnd;

#pragma warning disable CS0067 // There is no page to log or to fail.
    public event EventHandler<ConsoleMessageEventArgs>? ConsoleMessage;

    public event EventHandler<LoadErrorEventArgs>? LoadError;
#pragma warning restore CS0067

    public Size Size { get; set; }

    public IRenderProcessMessageHandler? RenderProcessMessageHandler { get; set; }

    public bool IsBrowserInitialized { get; private set; }

    public bool IsDisposed { get; private set; }

    public bool CanExecuteJavascriptInMainFrame { get; private set; }

    public Task CreateBrowserAsync()
    {
        IsBrowserInitialized = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// There is no window to create as the window info asks; the browser is only marked created.
    /// </summary>
    public void CreateBrowser(WindowInfo windowInfo)
    {
        IsBrowserInitialized = true;
    }

    public Task ResizeAsync(int width, int height, float? deviceScaleFactor = null)
    {
        Size = new Size(width, height);
        return Task.CompletedTask;
    }

    public void Load(string url)
    {
        FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(mainFrame));
        RenderProcessMessageHandler?.OnContextCreated(this, this, mainFrame);
        CanExecuteJavascriptInMainFrame = true;
        FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(mainFrame));
    }

    /// <summary>
    /// There is no JavaScript engine, so every script succeeds without a result.
    /// </summary>
    public Task<JavascriptResponse> EvaluateScriptAsync(string script, TimeSpan? timeout = null)
    {
        return Task.FromResult(new JavascriptResponse { Success = true });
    }

    public IBrowserHost? GetBrowserHost()
    {
        return IsBrowserInitialized && !IsDisposed ? this : null;
    }

    void IBrowserHost.CloseBrowser(bool forceClose)
    {
        Dispose();
    }

    /// <summary>
    /// Paints a zeroed BGRA buffer of the browser's size; the buffer is freed once the handlers
    /// return.
    /// </summary>
    unsafe void IBrowserHost.Invalidate(PaintElementType type)
    {
        var length = (nuint)Size.Width * (nuint)Size.Height * 4;
        var buffer = NativeMemory.AllocZeroed(length);
        try
        {
            Paint?.Invoke(this, new OnPaintEventArgs(false, (IntPtr)buffer, Size.Width, Size.Height));
        }
        finally
        {
            NativeMemory.Free(buffer);
        }
    }

    public void Dispose()
    {
        IsDisposed = true;
    }

    private sealed class MainFrame : IFrame
    {
        public bool IsMain => true;

        public bool IsDisposed => false;

        public void ExecuteJavaScriptAsync(string code, string scriptUrl, int startLine)
        {
        }
    }
}
