using Fenvalix.Decoding.FFmpeg;

namespace Fenvalix.Tests.Decoding;

public class FFmpegDecoderManagerTests
{
    [Fact]
    public async Task Manager_DropsAStoppedSessionAndStopsTheRestOnDispose()
    {
        var manager = new FFmpegDecoderManager();
        var ending = manager.CreateSession(Clip.Options());
        // A separate two-frame clip, because a second session from the default options is
        // rejected, as the next test shows.
        var looping = manager.CreateSession(Clip.Options(source: Clip.Write(2), loop: true));
        Assert.Equal(2, manager.Sessions.Count);

        await Clip.RunAsync(ending);
        var first = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        looping.FrameDecoded += (VideoDecoderSession _, in DecodedVideoFrame _) => first.TrySetResult();
        looping.Start();
        // Waiting for a frame makes sure the looping session is running when the manager is
        // disposed.
        await first.Task.WaitAsync(Clip.Timeout);
        // The ended session has already left the manager.
        Assert.Equal([looping], manager.Sessions);

        await manager.DisposeAsync();

        Assert.False(looping.IsRunning);
        Assert.Empty(manager.Sessions);
    }

    [Fact]
    public async Task CreateSession_RejectsASecondSessionForTheSameName()
    {
        await using var manager = new FFmpegDecoderManager();
        var first = manager.CreateSession(Clip.Options());

        Assert.Throws<InvalidOperationException>(() => manager.CreateSession(Clip.Options()));

        Assert.Equal([first], manager.Sessions);
    }

    [Theory]
    [InlineData("valid", null)]
    [InlineData("source", typeof(ArgumentException))]
    [InlineData("width", typeof(ArgumentOutOfRangeException))]
    [InlineData("frameRate", typeof(ArgumentOutOfRangeException))]
    [InlineData("mjpeg", typeof(NotSupportedException))]
    [InlineData("cropWidth", typeof(ArgumentOutOfRangeException))]
    [InlineData("cropPastEdge", typeof(ArgumentOutOfRangeException))]
    [InlineData("threads", typeof(ArgumentOutOfRangeException))]
    [InlineData("pool", typeof(ArgumentOutOfRangeException))]
    public async Task CreateSession_ValidatesOptionsBeforeAnyWork(string change, Type? expected)
    {
        // Each case breaks one rule. The valid case puts the crop exactly at the edge, 0.3 + 0.7 =
        // 1, while cropPastEdge reaches 0.6 + 0.5 = 1.1.
        var options = change switch
        {
            "source" => new FFmpegDecoderOptions { Source = " ", OutputWidth = 1, OutputHeight = 1 },
            "width" => new FFmpegDecoderOptions { Source = "a.mp4", OutputHeight = 1 },
            "frameRate" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, TargetFrameRate = 0 },
            "mjpeg" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, OutputKind = (VideoOutputKind)1 },
            "cropWidth" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, UseBackgroundCrop = true, BackgroundCropWidth = 0 },
            "cropPastEdge" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, UseBackgroundCrop = true, BackgroundCropX = 0.6, BackgroundCropWidth = 0.5 },
            "threads" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, DecodeThreadCount = -1 },
            "pool" => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, BufferPoolSize = 6 },
            _ => new FFmpegDecoderOptions { Source = "a.mp4", OutputWidth = 1, OutputHeight = 1, UseBackgroundCrop = true, BackgroundCropX = 0.3, BackgroundCropWidth = 0.7 }
        };
        await using var manager = new FFmpegDecoderManager();

        var error = Record.Exception(() => manager.CreateSession(options));

        Assert.Equal(expected, error?.GetType());
        // A rejected session is not registered. The valid one is created even though a.mp4 need
        // not exist.
        Assert.Equal(expected is null ? 1 : 0, manager.Sessions.Count);
    }
}
