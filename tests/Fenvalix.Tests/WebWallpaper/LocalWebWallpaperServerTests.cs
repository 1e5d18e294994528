using System.Net;
using Fenvalix.WebWallpaper;
using Fenvalix.WebWallpaper.Abstractions;

namespace Fenvalix.Tests.WebWallpaper;

public sealed class LocalWebWallpaperServerTests : IDisposable
{
    private const string Bootstrap = "window.fenvalixBootstrapped = true;";
    private static readonly HttpClient Client = new();
    private readonly DirectoryInfo workDirectory = Directory.CreateTempSubdirectory("fenvalix-web-");
    private readonly string rootPath;
    private readonly string entryPath;

    public LocalWebWallpaperServerTests()
    {
        rootPath = workDirectory.CreateSubdirectory("project").FullName;
        entryPath = Path.Combine(rootPath, "index.html");
        File.WriteAllText(Path.Combine(rootPath, "app.js"), "window.page = 1;");
        File.WriteAllText(Path.Combine(workDirectory.FullName, "secret.txt"), "outside");
    }

    public void Dispose() => workDirectory.Delete(recursive: true);

    [Theory]
    [InlineData("<!DOCTYPE html><html><HEAD lang=\"en\"><script src=\"app.js\"></script></HEAD><body></body></html>")]
    [InlineData("<header>page</header><script src=\"app.js\"></script>")]
    public async Task EntryPage_GetsTheBootstrapBeforeThePagesOwnScripts(string page)
    {
        File.WriteAllText(entryPath, page);
        await using var server = new LocalWebWallpaperServer(rootPath, entryPath, Bootstrap);

        var url = server.BuildUrl(entryPath, entryRequestPath: null);
        using var response = await Client.GetAsync(url);
        var served = await response.Content.ReadAsStringAsync();

        Assert.StartsWith("http://127.0.0.1:", url);
        Assert.EndsWith("/index.html", url);
        Assert.Equal("text/html", response.Content.Headers.ContentType?.MediaType);
        var injected = served.IndexOf($"<script>{Bootstrap}</script>", StringComparison.Ordinal);
        Assert.InRange(injected, 0, served.IndexOf("<script src=\"app.js\">", StringComparison.Ordinal) - 1);
        Assert.Equal(page, served.Remove(injected, $"<script>{Bootstrap}</script>".Length));
        if (page.Contains("<HEAD", StringComparison.Ordinal))
        {
            Assert.Contains($"<HEAD lang=\"en\"><script>{Bootstrap}</script>", served);
        }
    }

    [Fact]
    public async Task Server_ServesProjectFilesOnly_AndHonoursTheRequestPath()
    {
        File.WriteAllText(entryPath, "<html><head></head></html>");
        await using var server = new LocalWebWallpaperServer(rootPath, entryPath, Bootstrap);
        var baseUrl = server.BuildUrl(entryPath, null)[..^"index.html".Length];

        using var script = await Client.GetAsync(baseUrl + "app.js");
        Assert.Equal(HttpStatusCode.OK, script.StatusCode);
        Assert.Equal("text/javascript", script.Content.Headers.ContentType?.MediaType);
        Assert.Equal("window.page = 1;", await script.Content.ReadAsStringAsync());

        using var missing = await Client.GetAsync(baseUrl + "missing.js");
        Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
        using var outside = await Client.GetAsync(baseUrl + "..%2fsecret.txt");
        Assert.Equal(HttpStatusCode.NotFound, outside.StatusCode);

        var requested = server.BuildUrl(entryPath, "/index.html?quality=high");
        Assert.Equal(baseUrl + "index.html?quality=high", requested);
        Assert.Contains(Bootstrap, await Client.GetStringAsync(requested));
    }

    [Fact]
    public void UserProperties_ComeFromTheProjectFile()
    {
        var options = new WebWallpaperSourceOptions { ProjectRootPath = rootPath, EntryFilePath = entryPath };
        Assert.Equal("{}", WallpaperPropertyBridge.BuildUserPropertiesJson(options));

        File.WriteAllText(Path.Combine(rootPath, "project.json"), "{\"general\":{\"properties\":{\"speed\":{\"value\":2}}}}");
        Assert.Equal("{\"speed\":{\"value\":2}}", WallpaperPropertyBridge.BuildUserPropertiesJson(options));

        File.WriteAllText(Path.Combine(rootPath, "project.json"), "{\"title\":\"No properties\"}");
        Assert.Equal("{}", WallpaperPropertyBridge.BuildUserPropertiesJson(options));
    }
}
