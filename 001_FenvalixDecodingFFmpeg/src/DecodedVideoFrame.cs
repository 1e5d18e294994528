/*
 * Wraps one decoded frame as a read-only view over unmanaged memory: Data and Length bound the
 * payload, and the other properties describe its size, row stride, order, timing, rotation and
 * pixel kind. Span exposes the bytes without copying, and CopyTo and ToArray build on it to copy
 * them out; the struct has no way to free the memory it points at.
 */
namespace Fenvalix.Decoding.FFmpeg;

public readonly unsafe struct DecodedVideoFrame
{
    public DecodedVideoFrame(
        byte* data,
        int length,
        int width,
        int height,
        int stride,
        long sequence,
        bool isDuplicate,
        TimeSpan sourceTimestamp,
        TimeSpan outputTimestamp,
        VideoFrameRotation rotation,
        VideoOutputKind outputKind
    )
    {
        Data = data;
        Length = length;
        Width = width;
        Height = height;
        Stride = stride;
        Sequence = sequence;
        IsDuplicate = isDuplicate;
        SourceTimestamp = sourceTimestamp;
        OutputTimestamp = outputTimestamp;
        Rotation = rotation;
        OutputKind = outputKind;
    }

    public byte* Data { get; }

    public int Length { get; }

    public int Width { get; }

    public int Height { get; }

    public int Stride { get; }

    public long Sequence { get; }

    public bool IsDuplicate { get; }

    public TimeSpan SourceTimestamp { get; }

    public TimeSpan OutputTimestamp { get; }

    public VideoFrameRotation Rotation { get; }

    public VideoOutputKind OutputKind { get; }

    /// <summary>
    /// A new span over Length bytes at Data is built on each access, so Length must not exceed the
    /// memory Data points to.
    /// </summary>
    public ReadOnlySpan<byte> Span => new(Data, Length);

    public void CopyTo(Span<byte> destination)
    {
        // Only a smaller destination is rejected; a larger one receives the payload in its first
        // Length bytes and the rest is left as it was.
        if (destination.Length < Length)
        {
            throw new ArgumentException("Destination is smaller than the frame payload.", nameof(destination));
        }

        Span.CopyTo(destination);
    }

    public byte[] ToArray()
    {
        var buffer = new byte[Length];
        CopyTo(buffer);
        return buffer;
    }
}
