/*
 * Holds the init-only settings for one decoder session, and Validate checks them in a fixed order,
 * throwing on the first bad value. It covers output size, frame rate, crop rectangle, thread
 * counts and the queue and pool sizes, and accepts only BGRA32 output. IntermediateWidth and
 * IntermediateHeight swap the output dimensions for quarter-turn rotations, so that turning a
 * frame of the intermediate size by 90 or 270 degrees gives the requested output size.
 */
namespace Fenvalix.Decoding.FFmpeg;

public sealed class FFmpegDecoderOptions
{
    public required string Source { get; init; }

    /// <summary>
    /// Both output dimensions default to zero, which Validate rejects, so callers must set them.
    /// </summary>
    public int OutputWidth { get; init; }

    public int OutputHeight { get; init; }

    public int TargetFrameRate { get; init; } = 60;

    public FFmpegScaleQuality ScaleQuality { get; init; } = FFmpegScaleQuality.Bilinear;
    public bool UseBackgroundCrop { get; init; }

    /// <summary>
    /// The crop values are normalized fractions in [0, 1] and are checked only when
    /// UseBackgroundCrop is set.
    /// </summary>
    public double BackgroundCropX { get; init; }

    public double BackgroundCropY { get; init; }

    public double BackgroundCropWidth { get; init; } = 1;

    public double BackgroundCropHeight { get; init; } = 1;
    public VideoFrameRotation Rotation { get; init; }

    public VideoOutputKind OutputKind { get; init; }

    public bool Loop { get; init; } = true;

    public string? FFmpegRootPath { get; init; }

    public string? SessionName { get; init; }

    /// <summary>
    /// Zero is accepted for both thread counts; only negative values are rejected.
    /// </summary>
    public int DecodeThreadCount { get; init; } = 1;

    public int FilterThreadCount { get; init; } = 1;

    public int MaxQueuedFrames { get; init; } = 4;

    /// <summary>
    /// Must be at least MaxQueuedFrames + 3; with the default of 4 queued frames the minimum is 7,
    /// which the default of 8 meets.
    /// </summary>
    public int BufferPoolSize { get; init; } = 8;

    public bool DeliverDuplicateFrames { get; init; } = true;

    /// <summary>
    /// Example: with Rotate90, OutputWidth 1920 and OutputHeight 1080, IntermediateWidth is 1080
    /// and IntermediateHeight is 1920; with no rotation they equal the output size.
    /// </summary>
    public int IntermediateWidth => Rotation is VideoFrameRotation.Rotate90 or VideoFrameRotation.Rotate270 ? OutputHeight : OutputWidth;

    public int IntermediateHeight => Rotation is VideoFrameRotation.Rotate90 or VideoFrameRotation.Rotate270 ? OutputWidth : OutputHeight;

    /// <summary>
    /// Throws on the first invalid setting; the default OutputKind must equal Bgra32 for
    /// validation to pass.
    /// </summary>
    public void Validate()
    {
        if (string.IsNullOrWhiteSpace(Source))
        {
            throw new ArgumentException("Source is required.", nameof(Source));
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

        if (OutputKind != VideoOutputKind.Bgra32)
        {
            throw new NotSupportedException("Fenvalix.Decoding.FFmpeg now emits composition-friendly BGRA32 frames only. " +
                                            "Encode MJPEG or other delivery formats in Fenvalix.Rendering.Skia.");
        }

        if (UseBackgroundCrop)
        {
            ValidateNormalizedRange(BackgroundCropX, nameof(BackgroundCropX), allowZero: true);
            ValidateNormalizedRange(BackgroundCropY, nameof(BackgroundCropY), allowZero: true);
            ValidateNormalizedRange(BackgroundCropWidth, nameof(BackgroundCropWidth), allowZero: false);
            ValidateNormalizedRange(BackgroundCropHeight, nameof(BackgroundCropHeight), allowZero: false);

            // The small tolerance above 1 lets through sums of X and Width that land a rounding
            // error past 1 in floating point.
            if (BackgroundCropX + BackgroundCropWidth > 1.000001d)
            {
                throw new ArgumentOutOfRangeException(nameof(BackgroundCropWidth), "Background crop X + Width cannot exceed 1.");
            }

            if (BackgroundCropY + BackgroundCropHeight > 1.000001d)
            {
                throw new ArgumentOutOfRangeException(nameof(BackgroundCropHeight), "Background crop Y + Height cannot exceed 1.");
            }
        }

        if (DecodeThreadCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(DecodeThreadCount), "DecodeThreadCount cannot be negative.");
        }

        if (FilterThreadCount < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(FilterThreadCount), "FilterThreadCount cannot be negative.");
        }

        if (MaxQueuedFrames <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(MaxQueuedFrames), "MaxQueuedFrames must be greater than zero.");
        }

        // Example: MaxQueuedFrames 4 needs at least 7 pooled buffers, and the message names the
        // three extra as decode, scheduling and delivery buffers.
        if (BufferPoolSize < MaxQueuedFrames + 3)
        {
            throw new ArgumentOutOfRangeException(
                nameof(BufferPoolSize),
                "BufferPoolSize must be at least MaxQueuedFrames + 3 to cover decode, scheduling, and delivery buffers."
            );
        }
    }

    private static void ValidateNormalizedRange(double value, string parameterName, bool allowZero)
    {
        // With double.Epsilon as the lower bound, the test value < minimum rejects zero and
        // negative values, while any positive value passes.
        var minimum = allowZero ? 0d : double.Epsilon;
        // NaN is tested explicitly because every comparison with NaN is false and would let it
        // through; positive or negative infinity would already fail the range tests.
        if (double.IsNaN(value) || double.IsInfinity(value) || value < minimum || value > 1d)
        {
            throw new ArgumentOutOfRangeException(parameterName, $"{parameterName} must be within {(allowZero ? "[0, 1]" : "(0, 1]")}.");
        }
    }
}
