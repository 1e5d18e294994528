// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: the cookie store
// the project reads. Nothing here signs anyone in to a site, so the store starts and stays empty.
namespace CefSharp;

public sealed class CookieManager
{
    public Task<List<Cookie>> VisitUrlCookiesAsync(string url, bool includeHttpOnly)
    {
        return Task.FromResult(new List<Cookie>());
    }
}

public sealed class Cookie
{
    public string Name { get; init; } = string.Empty;

    public string Value { get; init; } = string.Empty;
}
