using System.Text.Json;
using Fenvalix.WebWallpaper.Abstractions;

namespace Fenvalix.WebWallpaper;

internal static class WallpaperPropertyBridge
{
    /// <summary>
    /// Returns the JSON text of the "general" → "properties" object in the project's project.json,
    /// which the page's applyUserProperties receives; "{}" when there is no such file or object.
    /// </summary>
    public static string BuildUserPropertiesJson(WebWallpaperSourceOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.ProjectRootPath))
        {
            return "{}";
        }

        var projectFilePath = Path.Combine(options.ProjectRootPath, "project.json");
        if (!File.Exists(projectFilePath))
        {
            return "{}";
        }

        using var document = JsonDocument.Parse(File.ReadAllText(projectFilePath));
        var root = document.RootElement;
        return root.ValueKind == JsonValueKind.Object &&
               root.TryGetProperty("general", out var general) &&
               general.ValueKind == JsonValueKind.Object &&
               general.TryGetProperty("properties", out var properties) &&
               properties.ValueKind == JsonValueKind.Object
            ? properties.GetRawText()
            : "{}";
    }
}
