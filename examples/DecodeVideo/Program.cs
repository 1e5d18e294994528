/*
 * Decodes one video file with FFmpeg in two passes. The first pass extracts a single preview frame
 * and writes it to preview.jpg; a preview failure is only reported, and the second pass still
 * runs. The second pass is a non-looping decode session whose events print each frame and the
 * final statistics, and the first delivered frame is then written to first-frame.jpg. The exit
 * code is 2 for bad usage, 1 when the session faulted and 0 otherwise.
 */
using Fenvalix.Decoding.FFmpeg;

// Usage: DecodeVideo <video file> [FFmpeg library folder]
if (args.Length < 1)
{
    Console.Error.WriteLine("Usage: DecodeVideo <video file> [FFmpeg library folder, default /opt/ffmpeg-7.1/lib]");
    return 2;
}

var source = args[0];
var ffmpegRoot = args.Length > 1 ? args[1] : "/opt/ffmpeg-7.1/lib";

try
{
    var preview = FFmpegPreviewFrameExtractor.ExtractFirstFrame(source, 320, 320, ffmpegRoot);
    using var previewEncoder = new FFmpegMjpegEncoder(preview.Width, preview.Height, 25, 90, ffmpegRoot);
    File.WriteAllBytes("preview.jpg", previewEncoder.Encode(preview.Buffer, preview.Stride).Buffer);
    Console.WriteLine($"preview.jpg: {preview.Width}x{preview.Height}");
}
catch (Exception exception)
{
    Console.Error.WriteLine($"Preview failed: {exception.Message}");
}

await using var manager = new FFmpegDecoderManager();
var session = manager.CreateSession(new FFmpegDecoderOptions
{
    Source = source,
    OutputWidth = 320,
    OutputHeight = 180,
    Loop = false,
    FFmpegRootPath = ffmpegRoot
});

(byte[] Data, int Width, int Height, int Stride)? firstFrame = null;
Exception? fault = null;
// RunContinuationsAsynchronously keeps the code after "await stopped.Task" from running inline
// inside the Stopped handler.
var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

session.FrameDecoded += (VideoDecoderSession _, in DecodedVideoFrame frame) =>
{
    Console.WriteLine($"frame {frame.Sequence}: {frame.Width}x{frame.Height} duplicate={frame.IsDuplicate} source={frame.SourceTimestamp} output={frame.OutputTimestamp}");
    // The frame arrives by in reference, so ToArray is called only for the first frame, and ??=
    // leaves later frames out.
    firstFrame ??= (frame.ToArray(), frame.Width, frame.Height, frame.Stride);
};
session.Faulted += (_, exception) =>
{
    fault = exception;
    Console.Error.WriteLine($"Faulted: {exception.Message}");
};
session.Stopped += s =>
{
    var stats = s.GetStatistics();
    Console.WriteLine($"Stopped: decoded {stats.DecodedFrames}, delivered {stats.DeliveredFrames}, duplicated {stats.DuplicatedFrames}, dropped {stats.DroppedFrames}, " +
                      $"average decode {stats.AverageDecodeMilliseconds:F2} ms, average deliver {stats.AverageDeliverMilliseconds:F2} ms, last source {stats.LastSourceTimestamp}");
    stopped.SetResult();
};

session.Start();
await stopped.Task;

// first is unset when the session delivered no frame, and then no JPEG is written.
if (firstFrame is { } first)
{
    using var encoder = new FFmpegMjpegEncoder(first.Width, first.Height, 25, 90, ffmpegRoot);
    File.WriteAllBytes("first-frame.jpg", encoder.Encode(first.Data, first.Stride).Buffer);
    Console.WriteLine($"first-frame.jpg: {first.Width}x{first.Height}");
}

return fault is null ? 0 : 1;
