/*
 * The constructor picks a port, starts the HttpListener and launches the ServeAsync loop right
 * away, so the server answers as soon as it exists. The loop accepts each request and hands it to
 * RespondAsync on the thread pool. RespondAsync maps the URL path to a file through
 * ResolveFilePath, adds the bootstrap script only when the file is the entry page, and streams
 * every other file as it is. BuildUrl gives callers the address to load, and DisposeAsync closes
 * the listener, which ends the loop.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Fenvalix.Core;

namespace Fenvalix.WebWallpaper;

/// <summary>
/// Serves a web project's folder over HTTP on 127.0.0.1 at a free port, from construction until
/// disposal. The entry page gets the bootstrap script as an inline script at the start of its head,
/// so it runs before the page's own scripts.
/// </summary>
internal sealed class LocalWebWallpaperServer : IAsyncDisposable
{
    /// <summary>
    /// The \b keeps tags such as &lt;header&gt; from matching, and only the first match is used, so
    /// for "&lt;head lang=\"en\"&gt;" the script goes right after that tag.
    /// </summary>
    private static readonly Regex HeadTag = new(@"<head\b[^>]*>", RegexOptions.IgnoreCase);
    /// <summary>
    /// Lookups ignore case, so ".PNG" gets image/png; RespondAsync sends application/octet-stream
    /// for any extension not listed.
    /// </summary>
    private static readonly Dictionary<string, string> ContentTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        [".html"] = "text/html; charset=utf-8",
        [".htm"] = "text/html; charset=utf-8",
        [".js"] = "text/javascript; charset=utf-8",
        [".mjs"] = "text/javascript; charset=utf-8",
        [".css"] = "text/css; charset=utf-8",
        [".json"] = "application/json; charset=utf-8",
        [".txt"] = "text/plain; charset=utf-8",
        [".svg"] = "image/svg+xml",
        [".png"] = "image/png",
        [".jpg"] = "image/jpeg",
        [".jpeg"] = "image/jpeg",
        [".gif"] = "image/gif",
        [".webp"] = "image/webp",
        [".ico"] = "image/x-icon",
        [".mp3"] = "audio/mpeg",
        [".ogg"] = "audio/ogg",
        [".wav"] = "audio/wav",
        [".mp4"] = "video/mp4",
        [".webm"] = "video/webm",
        [".woff"] = "font/woff",
        [".woff2"] = "font/woff2",
        [".ttf"] = "font/ttf",
        [".otf"] = "font/otf",
        [".wasm"] = "application/wasm"
    };

    private readonly string projectRootPath;
    private readonly string entryFilePath;
    private readonly string bootstrapScript;
    private readonly string baseUrl;
    private readonly HttpListener listener = new();
    private readonly Task serveTask;

    public LocalWebWallpaperServer(string projectRootPath, string entryFilePath, string bootstrapScript)
    {
        // The trailing separator is trimmed so that root plus one separator in ResolveFilePath is
        // an exact prefix; "/site/" becomes "/site".
        this.projectRootPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(projectRootPath));
        // Stored as a full path because RespondAsync compares it ordinally with the resolved
        // request path.
        this.entryFilePath = Path.GetFullPath(entryFilePath);
        this.bootstrapScript = bootstrapScript;
        // HttpListener prefixes must end in '/', and every URL that BuildUrl returns starts with
        // this one.
        baseUrl = $"http://127.0.0.1:{GetFreePort()}/";
        listener.Prefixes.Add(baseUrl);
        listener.Start();
        serveTask = ServeAsync();
    }

    /// <summary>
    /// The URL of the entry file, or of entryRequestPath (a path with an optional query) when set.
    /// </summary>
    public string BuildUrl(string entryFilePath, string? entryRequestPath)
    {
        if (!string.IsNullOrWhiteSpace(entryRequestPath))
        {
            // Only leading slashes are removed and nothing is escaped, so a query survives:
            // "/index.html?mode=1" becomes baseUrl + "index.html?mode=1".
            return baseUrl + entryRequestPath.TrimStart('/');
        }

        var relativePath = Path.GetRelativePath(projectRootPath, Path.GetFullPath(entryFilePath));
        // Each path segment is escaped and then joined with '/', so "pages\\my page.html" on
        // Windows becomes "pages/my%20page.html".
        return baseUrl + string.Join('/', relativePath.Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString));
    }

    public async ValueTask DisposeAsync()
    {
        // Closing the listener makes the pending GetContextAsync throw while IsListening is false,
        // so ServeAsync returns and the await below completes; requests already handed to
        // RespondAsync are not awaited.
        listener.Close();
        await serveTask.ConfigureAwait(false);
    }

    private static int GetFreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        // Starting on port 0 lets the operating system pick a port; it is read back here, and the
        // probe is released when the method returns.
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (Exception) when (!listener.IsListening)
            {
                // Only a failure after the listener has stopped ends the loop quietly; any other
                // exception leaves the loop and faults serveTask, and DisposeAsync then rethrows
                // it.
                return;
            }

            // The response is not awaited, so one slow file does not hold up accepting the next
            // request.
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            // AbsolutePath leaves out the query, so "/app.js?v=2" resolves to app.js.
            var filePath = ResolveFilePath(context.Request.Url!.AbsolutePath);
            if (filePath is null)
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
                return;
            }

            response.ContentType = ContentTypes.GetValueOrDefault(Path.GetExtension(filePath), "application/octet-stream");
            // Only an exact ordinal match with the stored entry path gets the script; another path
            // to the same file is served unchanged.
            if (string.Equals(filePath, entryFilePath, StringComparison.Ordinal))
            {
                var page = InjectBootstrapScript(await File.ReadAllTextAsync(filePath).ConfigureAwait(false));
                var body = Encoding.UTF8.GetBytes(page);
                // The length is the byte count of the UTF-8 body, not the character count of the
                // page.
                response.ContentLength64 = body.Length;
                await response.OutputStream.WriteAsync(body).ConfigureAwait(false);
            }
            else
            {
                await using var file = File.OpenRead(filePath);
                response.ContentLength64 = file.Length;
                await file.CopyToAsync(response.OutputStream).ConfigureAwait(false);
            }

            response.Close();
        }
        catch (Exception exception)
        {
            FenvalixLogger.Warn($"Local web wallpaper server failed to answer {context.Request.Url}: {exception.Message}");
            // Abort drops the connection instead of closing it normally, so the client does not
            // treat a partial body as complete.
            response.Abort();
        }
    }

    /// <summary>
    /// Maps a request path onto a file under the project root; null for a missing file or a path
    /// that leads outside the root.
    /// </summary>
    private string? ResolveFilePath(string requestPath)
    {
        // The path is unescaped before it is combined, so "/my%20page.html" maps to "my page.html"
        // under the root.
        var relativePath = Uri.UnescapeDataString(requestPath).TrimStart('/');
        var filePath = Path.GetFullPath(Path.Combine(projectRootPath, relativePath));
        // Full-path normalisation resolves ".." first, so "/../secret.txt" lands outside the root,
        // fails the prefix check and yields null; the root itself also fails, because it lacks the
        // trailing separator.
        return filePath.StartsWith(projectRootPath + Path.DirectorySeparatorChar, StringComparison.Ordinal) && File.Exists(filePath)
            ? filePath
            : null;
    }

    private string InjectBootstrapScript(string page)
    {
        var script = $"<script>{bootstrapScript}</script>";
        var head = HeadTag.Match(page);
        // Without a head tag the script is put before the whole page, ahead of any doctype.
        return head.Success ? page.Insert(head.Index + head.Length, script) : script + page;
    }
}
