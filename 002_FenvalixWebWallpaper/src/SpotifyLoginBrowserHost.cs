using Avalonia.Controls;
using Avalonia.Platform;
using Avalonia.Threading;
using CefSharp;
using CefSharp.OffScreen;
using CefSharp.Structs;
using Fenvalix.Core;

namespace Fenvalix.WebWallpaper;

/// <summary>
/// Shows Spotify's sign-in page in a CEF browser created as a child window of this control's native
/// handle; CEF then takes mouse and keyboard input itself. When the browser cannot be created (off
/// Windows, always) the failure is logged and the area stays empty.
/// </summary>
internal sealed class SpotifyLoginBrowserHost : NativeControlHost, IAsyncDisposable
{
    private const string SpotifyLoginUrl = "https://accounts.spotify.com/login";
    private const string SpotifyCookieUrl = "https://open.spotify.com";
    private const string SpotifySessionCookieName = "sp_dc";
    private ChromiumWebBrowser? browser;

    /// <summary>
    /// The value of Spotify's session cookie, HttpOnly cookies included; null when there is no
    /// browser or no such cookie.
    /// </summary>
    public async Task<string?> TryGetSpotifyCookieAsync()
    {
        if (browser is null)
        {
            return null;
        }

        var cookies = await Cef.GetGlobalCookieManager()
            .VisitUrlCookiesAsync(SpotifyCookieUrl, includeHttpOnly: true)
            .ConfigureAwait(true);
        return cookies?.FirstOrDefault(cookie => cookie.Name == SpotifySessionCookieName)?.Value;
    }

    public ValueTask DisposeAsync()
    {
        browser?.GetBrowserHost()?.CloseBrowser(forceClose: true);
        browser?.Dispose();
        browser = null;
        return ValueTask.CompletedTask;
    }

    protected override IPlatformHandle CreateNativeControlCore(IPlatformHandle parent)
    {
        var handle = base.CreateNativeControlCore(parent);
        _ = CreateBrowserAsync(handle.Handle);
        return handle;
    }

    private async Task CreateBrowserAsync(IntPtr parentHandle)
    {
        try
        {
            await CefRuntime.EnsureInitializedAsync().ConfigureAwait(true);
            // The handle can be created before the first layout pass; Loaded runs after it, so the
            // bounds are the control's own.
            var bounds = await Dispatcher.UIThread.InvokeAsync(() => Bounds, DispatcherPriority.Loaded);
            var scaling = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;
            var windowInfo = new WindowInfo();
            windowInfo.SetAsChild(parentHandle, new Rect(
                0,
                0,
                (int)Math.Ceiling(bounds.Width * scaling),
                (int)Math.Ceiling(bounds.Height * scaling)));

            var loginBrowser = new ChromiumWebBrowser(SpotifyLoginUrl, automaticallyCreateBrowser: false);
            loginBrowser.CreateBrowser(windowInfo);
            browser = loginBrowser;
        }
        catch (Exception exception)
        {
            FenvalixLogger.Warn($"Spotify sign-in browser could not be created: {exception.Message}");
        }
    }
}
