/*
 * Holds decoder counters and timing averages that anyone can read but only code in the same
 * assembly can set.
 */
namespace Fenvalix.Decoding.FFmpeg;

public sealed class VideoDecoderStatistics
{
    public long DecodedFrames { get; internal set; }

    public long DeliveredFrames { get; internal set; }

    public long DuplicatedFrames { get; internal set; }

    public long DroppedFrames { get; internal set; }

    public double AverageDecodeMilliseconds { get; internal set; }

    public double AverageDeliverMilliseconds { get; internal set; }

    public TimeSpan LastSourceTimestamp { get; internal set; }

    public DateTimeOffset LastUpdatedUtc { get; internal set; }

    /// <summary>
    /// Copies all eight properties into a new instance, so the copy keeps its values when setters
    /// later change the original; no counter or average is recomputed here.
    /// </summary>
    internal VideoDecoderStatistics Clone() =>
        new()
        {
            DecodedFrames = DecodedFrames,
            DeliveredFrames = DeliveredFrames,
            DuplicatedFrames = DuplicatedFrames,
            DroppedFrames = DroppedFrames,
            AverageDecodeMilliseconds = AverageDecodeMilliseconds,
            AverageDeliverMilliseconds = AverageDeliverMilliseconds,
            LastSourceTimestamp = LastSourceTimestamp,
            LastUpdatedUtc = LastUpdatedUtc
        };
}
