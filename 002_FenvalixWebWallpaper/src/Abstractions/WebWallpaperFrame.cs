namespace Fenvalix.WebWallpaper.Abstractions;

/// <summary>
/// One rendered frame; BufferHandle points at pixels owned by the browser.
/// </summary>
public readonly struct WebWallpaperFrame
{
    public IntPtr BufferHandle { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    public int Stride { get; init; }

    public WebWallpaperPixelFormat PixelFormat { get; init; }

    public long FrameIndex { get; init; }

    public DateTimeOffset Timestamp { get; init; }
}

public enum WebWallpaperPixelFormat
{
    Bgra32 = 0
}
