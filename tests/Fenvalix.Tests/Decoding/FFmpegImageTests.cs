using Fenvalix.Decoding.FFmpeg;

namespace Fenvalix.Tests.Decoding;

public class FFmpegImageTests
{
    [Fact]
    public void Preview_IsTheFirstFrameScaledDownToFit()
    {
        var preview = FFmpegPreviewFrameExtractor.ExtractFirstFrame(Clip.Five, 32, 32, Clip.FFmpegRoot);

        Assert.Equal((32, 24, 128, 128 * 24), (preview.Width, preview.Height, preview.Stride, preview.Buffer.Length));
        Assert.Equal(('R', 'B'), (Clip.Frame.Colour(preview.Buffer, 128, 8, 12), Clip.Frame.Colour(preview.Buffer, 128, 24, 12)));
        Assert.InRange(preview.Buffer[12 * 128 + 8 * 4 + 1], 0, 10);
    }

    [Fact]
    public void Encoder_TurnsEachBgraFrameIntoOneJpeg()
    {
        using var encoder = new FFmpegMjpegEncoder(Clip.Width, Clip.Height, 25, 90, Clip.FFmpegRoot);

        var packets = Enumerable.Range(0, 3).Select(i => encoder.Encode(Clip.Pixels(i), Clip.Width * 4)).ToArray();

        Assert.All(packets, p =>
        {
            Assert.Equal(p.Buffer.Length, p.Length);
            Assert.Equal([0xFF, 0xD8], p.Buffer[..2]);
            Assert.Equal([0xFF, 0xD9], p.Buffer[^2..]);
        });
    }

    [Theory]
    [InlineData(0, 48, 25, 90)]
    [InlineData(64, 0, 25, 90)]
    [InlineData(64, 48, 0, 90)]
    [InlineData(64, 48, 25, 0)]
    [InlineData(64, 48, 25, 101)]
    public void Encoder_RejectsInvalidSettings(int width, int height, int frameRate, int quality)
    {
        Assert.Throws<ArgumentOutOfRangeException>(() => new FFmpegMjpegEncoder(width, height, frameRate, quality, Clip.FFmpegRoot));
    }

    [Fact]
    public void Encode_RejectsAShortStrideOrBufferAndUseAfterDispose()
    {
        var encoder = new FFmpegMjpegEncoder(Clip.Width, Clip.Height, 25, 90, Clip.FFmpegRoot);
        var pixels = Clip.Pixels(0);

        Assert.Throws<ArgumentOutOfRangeException>(() => encoder.Encode(pixels, Clip.Width * 4 - 1));
        Assert.Throws<ArgumentException>(() => encoder.Encode(pixels[..^1], Clip.Width * 4));
        encoder.Dispose();
        Assert.Throws<ObjectDisposedException>(() => encoder.Encode(pixels, Clip.Width * 4));
    }
}
