/*
 * Holds a web wallpaper session's summary from GetStatistics: the backend name, the frame count
 * and the average time per stage in milliseconds.
 */
namespace Fenvalix.WebWallpaper.Abstractions;

public sealed class WebWallpaperStatistics
{
    public required string BackendName { get; init; }

    public long FrameCount { get; init; }

    public double AverageCaptureMilliseconds { get; init; }

    public double AverageProcessMilliseconds { get; init; }

    public double AverageDispatchMilliseconds { get; init; }
}
