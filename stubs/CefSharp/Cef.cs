// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: a plain stand-in
// with only the members this project calls. It runs no browser engine.
using CefSharp.OffScreen;

namespace CefSharp;

public static class Cef
{
    private static readonly CookieManager GlobalCookieManager = new();

    public static void EnableWaitForBrowsersToClose()
    {
    }

    public static Task<bool> InitializeAsync(CefSettings settings, bool performDependencyCheck, object? browserProcessHandler)
    {
        return Task.FromResult(true);
    }

    public static CookieManager GetGlobalCookieManager()
    {
        return GlobalCookieManager;
    }

    /// <summary>
    /// There is no CEF UI thread here, so the action runs on the calling thread.
    /// </summary>
    public static void PostAction(CefThreadIds threadId, Action action)
    {
        action();
    }
}

public enum CefThreadIds
{
    TID_UI
}

public enum LogSeverity
{
    Warning,
    Disable
}

public enum PaintElementType
{
    View
}

public sealed class BrowserSettings
{
    public BrowserSettings(bool autoDispose)
    {
    }

    public int WindowlessFrameRate { get; set; }
}
