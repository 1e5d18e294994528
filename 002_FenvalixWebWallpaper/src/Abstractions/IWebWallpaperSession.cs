namespace Fenvalix.WebWallpaper.Abstractions;

/// <summary>
/// The frame is passed by readonly reference; its buffer is valid only while the handler runs.
/// </summary>
public delegate void WebWallpaperFrameReadyHandler(IWebWallpaperSession session, in WebWallpaperFrame frame);

public interface IWebWallpaperSession : IAsyncDisposable
{
    event WebWallpaperFrameReadyHandler? FrameReady;

    WebWallpaperSourceOptions Options { get; }

    bool IsRunning { get; }

    WebWallpaperStatistics GetStatistics();

    ValueTask StartAsync(CancellationToken cancellationToken = default);

    ValueTask StopAsync(CancellationToken cancellationToken = default);
}
