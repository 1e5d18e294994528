/*
 * Tests the CEF wallpaper session built by the activator. Starting is expected to throw
 * PlatformNotSupportedException on this runner, leaving the session stopped with no frames. Option
 * validation must fail before that platform check is reached. A runtime data provider must be read
 * and subscribed at creation and unsubscribed on disposal; the private fake counts snapshot reads
 * and reports whether any handler is attached.
 */
using Fenvalix.RuntimeData.Abstractions;
using Fenvalix.WebWallpaper;
using Fenvalix.WebWallpaper.Abstractions;

namespace Fenvalix.Tests.WebWallpaper;

public sealed class WebWallpaperSessionTests
{
    [Fact]
    public async Task UrlSession_StartsOnlyOnWindows_AndStaysStoppedHere()
    {
        var frames = 0;
        await using var session = CefWebWallpaperSessionActivator.CreateSession(new WebWallpaperSourceOptions
        {
            ProjectKind = WebWallpaperProjectKind.Url,
            StartUrl = "https://example.com/",
            OutputWidth = 640,
            OutputHeight = 360
        });
        session.FrameReady += (_, in _) => frames++;

        // StartAsync returns a ValueTask, so AsTask adapts it for ThrowsAsync.
        await Assert.ThrowsAsync<PlatformNotSupportedException>(() => session.StartAsync().AsTask());

        Assert.False(session.IsRunning);
        Assert.Equal(0, frames);
        Assert.Equal(0, session.GetStatistics().FrameCount);
        // Stopping a session that never started must complete without throwing.
        await session.StopAsync();
    }

    /// <summary>
    /// Rows cover neither an entry file nor a URL, then zero width, height and frame rate; the last
    /// row is fully valid, so only the platform check can reject it.
    /// </summary>
    [Theory]
    [InlineData(null, null, 640, 360, 30, typeof(ArgumentException))]
    [InlineData("index.html", null, 0, 360, 30, typeof(ArgumentOutOfRangeException))]
    [InlineData(null, "https://example.com/", 640, 0, 30, typeof(ArgumentOutOfRangeException))]
    [InlineData(null, "https://example.com/", 640, 360, 0, typeof(ArgumentOutOfRangeException))]
    [InlineData("index.html", null, 640, 360, 30, typeof(PlatformNotSupportedException))]
    public async Task StartAsync_ValidatesOptionsBeforeThePlatformCheck(
        string? entryFilePath, string? startUrl, int width, int height, int frameRate, Type expected)
    {
        await using var session = CefWebWallpaperSessionActivator.CreateSession(new WebWallpaperSourceOptions
        {
            EntryFilePath = entryFilePath,
            StartUrl = startUrl,
            OutputWidth = width,
            OutputHeight = height,
            TargetFrameRate = frameRate
        });

        var exception = await Record.ExceptionAsync(() => session.StartAsync().AsTask());

        // IsType requires the exact type, so an ArgumentOutOfRangeException would not satisfy the
        // ArgumentException row.
        Assert.IsType(expected, exception);
        Assert.False(session.IsRunning);
    }

    [Fact]
    public async Task RuntimeDataProvider_IsFollowedFromCreationUntilDisposal()
    {
        var provider = new RuntimeDataProvider();
        var session = CefWebWallpaperSessionActivator.CreateSession(new WebWallpaperSourceOptions
        {
            StartUrl = "https://example.com/",
            OutputWidth = 640,
            OutputHeight = 360,
            RuntimeDataProvider = provider
        });
        // One read during CreateSession shows the initial snapshot is taken before any start.
        Assert.Equal(1, provider.SnapshotReads);
        Assert.True(provider.HasSubscriber);

        // Without a started page an update is only kept for the next page.
        provider.Publish(new RuntimeDataSnapshot
        {
            Timestamp = DateTimeOffset.UtcNow,
            Values = new Dictionary<string, object?> { ["media.title"] = "Song" }
        });
        await session.DisposeAsync();

        Assert.False(provider.HasSubscriber);
    }

    private sealed class RuntimeDataProvider : IRuntimeDataProvider
    {
        public event EventHandler<RuntimeDataChangedEventArgs>? SnapshotUpdated;

        public int SnapshotReads { get; private set; }

        /// <summary>
        /// The event field becomes null again once the last handler is removed, so this turns false
        /// after disposal unsubscribes.
        /// </summary>
        public bool HasSubscriber => SnapshotUpdated is not null;

        public RuntimeDataSnapshot GetSnapshot()
        {
            SnapshotReads++;
            return RuntimeDataSnapshot.Empty;
        }

        public void Publish(RuntimeDataSnapshot snapshot) => SnapshotUpdated?.Invoke(this, new RuntimeDataChangedEventArgs(snapshot));
    }
}
