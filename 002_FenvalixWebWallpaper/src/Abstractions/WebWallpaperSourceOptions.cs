using Fenvalix.RuntimeData.Abstractions;

namespace Fenvalix.WebWallpaper.Abstractions;

public enum WebWallpaperProjectKind
{
    /// <summary>
    /// A web project folder, served locally from ProjectRootPath with EntryFilePath as its page.
    /// </summary>
    WebProject = 0,

    Url = 1
}

public sealed class WebWallpaperSourceOptions
{
    public WebWallpaperProjectKind ProjectKind { get; init; }

    public string? ProjectRootPath { get; init; }

    public string? EntryFilePath { get; init; }

    /// <summary>
    /// Path and query requested from the local server instead of the entry file's own path.
    /// </summary>
    public string? EntryRequestPath { get; init; }

    public string? StartUrl { get; init; }

    public int OutputWidth { get; init; }

    public int OutputHeight { get; init; }

    public int TargetFrameRate { get; init; } = 60;

    public IRuntimeDataProvider? RuntimeDataProvider { get; init; }

    /// <summary>
    /// Throws on the first invalid setting.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(EntryFilePath) && string.IsNullOrWhiteSpace(StartUrl))
        {
            throw new ArgumentException("EntryFilePath or StartUrl is required.", nameof(EntryFilePath));
        }

        if (OutputWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(OutputWidth), "OutputWidth must be greater than zero.");
        }

        if (OutputHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(OutputHeight), "OutputHeight must be greater than zero.");
        }

        if (TargetFrameRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(TargetFrameRate), "TargetFrameRate must be greater than zero.");
        }
    }
}
