using Fenvalix.Decoding.FFmpeg;

namespace Fenvalix.Tests.Decoding;

/// <summary>
/// Writes MJPEG clips (FFmpeg reads them as 25 fps) whose frames are red on the left half and blue
/// on the right, with green carrying the frame index, and runs sessions over them.
/// </summary>
internal static class Clip
{
    public const int Width = 64;
    public const int Height = 48;
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
    public static readonly string FFmpegRoot = Environment.GetEnvironmentVariable("FFMPEG_ROOT") ?? "/opt/ffmpeg-7.1/lib";
    private static readonly Lazy<string> FiveFrames = new(() => Write(5));

    public static string Five => FiveFrames.Value;

    public static byte[] Pixels(int index)
    {
        var bgra = new byte[Width * Height * 4];
        for (var p = 0; p < Width * Height; p++)
        {
            var left = p % Width < Width / 2;
            bgra[p * 4] = (byte)(left ? 0 : 220);
            bgra[p * 4 + 1] = (byte)(index * 40);
            bgra[p * 4 + 2] = (byte)(left ? 220 : 0);
            bgra[p * 4 + 3] = 255;
        }

        return bgra;
    }

    public static string Write(int frames)
    {
        var path = Path.Combine(Path.GetTempPath(), $"fenvalix-{Guid.NewGuid():N}.mjpeg");
        using var encoder = new FFmpegMjpegEncoder(Width, Height, 25, 90, FFmpegRoot);
        using var file = File.Create(path);
        for (var i = 0; i < frames; i++)
        {
            var packet = encoder.Encode(Pixels(i), Width * 4);
            file.Write(packet.Buffer, 0, packet.Length);
        }

        return path;
    }

    public static FFmpegDecoderOptions Options(
        string? source = null,
        int width = 32,
        int height = 24,
        int frameRate = 25,
        bool loop = false,
        VideoFrameRotation rotation = VideoFrameRotation.Rotate0,
        bool duplicates = true,
        double cropX = -1) => new()
    {
        Source = source ?? Five,
        OutputWidth = width,
        OutputHeight = height,
        TargetFrameRate = frameRate,
        Loop = loop,
        Rotation = rotation,
        DeliverDuplicateFrames = duplicates,
        // Queue room for every frame of a clip, so a slow test machine never drops one.
        MaxQueuedFrames = 16,
        BufferPoolSize = 19,
        UseBackgroundCrop = cropX >= 0,
        BackgroundCropX = Math.Max(0, cropX),
        BackgroundCropWidth = cropX >= 0 ? 0.5 : 1,
        FFmpegRootPath = FFmpegRoot
    };

    /// <summary>
    /// Starts the session and waits for Stopped; with stopAfter it calls StopAsync once that many
    /// frames arrived. Completion is read inside Stopped, while it is still the worker's task.
    /// </summary>
    public static async Task<Run> RunAsync(VideoDecoderSession session, int stopAfter = int.MaxValue)
    {
        var run = new Run();
        var enough = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopped = new TaskCompletionSource<Task>(TaskCreationOptions.RunContinuationsAsynchronously);
        session.FrameDecoded += (VideoDecoderSession _, in DecodedVideoFrame frame) =>
        {
            run.Frames.Add(new Frame(frame.Sequence, frame.IsDuplicate, frame.Width, frame.Height, frame.Stride,
                frame.SourceTimestamp, frame.OutputTimestamp, frame.ToArray()));
            if (run.Frames.Count >= stopAfter)
            {
                enough.TrySetResult();
            }
        };
        session.Faulted += (_, exception) => run.Fault = exception;
        session.Stopped += s => stopped.TrySetResult(s.Completion);
        session.Start();
        if (stopAfter != int.MaxValue)
        {
            await enough.Task.WaitAsync(Timeout);
            await session.StopAsync();
        }

        run.Completion = await stopped.Task.WaitAsync(Timeout);
        return run;
    }

    public sealed class Run
    {
        public List<Frame> Frames { get; } = [];

        public Exception? Fault { get; set; }

        public Task Completion { get; set; } = Task.CompletedTask;
    }

    public sealed record Frame(long Sequence, bool Duplicate, int Width, int Height, int Stride, TimeSpan Source, TimeSpan Output, byte[] Data)
    {
        /// <summary>
        /// 'R' or 'B' for the pixel at the given fractions of the width and height.
        /// </summary>
        public char Colour(double x, double y) => Colour(Data, Stride, (int)(x * Width), (int)(y * Height));

        public int Index => (int)Math.Round(Data[(Height / 2 * Stride) + (Width / 4 * 4) + 1] / 40d);

        public static char Colour(byte[] bgra, int stride, int x, int y) =>
            bgra[y * stride + x * 4 + 2] > bgra[y * stride + x * 4] ? 'R' : 'B';
    }
}
