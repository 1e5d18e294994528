/*
 * Turns BGRA32 pixel buffers into standalone JPEG images with the FFmpeg MJPEG encoder. The
 * constructor checks its arguments, initializes the runtime, then builds a codec context, one
 * reusable frame, one packet and a swscale context; if any step fails, the partly built object is
 * disposed before the exception propagates. Encode converts each input into the encoder's YUV
 * layout in the shared frame, stamps it with an increasing PTS, and receives exactly one packet,
 * which it copies into a new managed array. Every Encode call writes to the same frame, packet and
 * counter.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Fenvalix.Decoding.FFmpeg;

/// <summary>
/// Encodes BGRA32 frame data into MJPEG delivery packets.
/// </summary>
/// <param name="width">Frame width in pixels.</param>
/// <param name="height">Frame height in pixels.</param>
/// <param name="frameRate">Intended frame rate. Not currently used to set explicit per-frame PTS beyond monotonic ordering.</param>
/// <param name="jpegQuality">JPEG quality from 1 to 100.</param>
/// <param name="ffmpegRootPath">Optional path to the FFmpeg native libraries.</param>
public sealed unsafe class FFmpegMjpegEncoder : IDisposable
{
    /// <summary>
    /// Buffer is a new array sized exactly to the packet, so Length equals Buffer.Length.
    /// </summary>
    public readonly record struct EncodedFrame(byte[] Buffer, int Length);

    private readonly int _width;
    private readonly int _height;
    private readonly AVCodecContext* _codecContext;
    private readonly AVFrame* _frame;
    private readonly AVPacket* _packet;
    private readonly SwsContext* _swsContext;
    /// <summary>
    /// Each Encode uses the current value as the frame's PTS and then advances it by one.
    /// </summary>
    private long _nextPts;
    /// <summary>
    /// Set by the first Dispose, so later Dispose calls return at once and Encode throws
    /// ObjectDisposedException.
    /// </summary>
    private bool _disposed;

    public FFmpegMjpegEncoder(int width, int height, int frameRate, int jpegQuality, string? ffmpegRootPath = null)
    {
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width));
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height));
        }

        if (frameRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(frameRate));
        }

        if (jpegQuality is < 1 or > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(jpegQuality));
        }

        FFmpegRuntime.Initialize(ffmpegRootPath);

        _width = width;
        _height = height;

        var codec = ffmpeg.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MJPEG);
        if (codec == null)
        {
            throw new InvalidOperationException("Unable to find FFmpeg MJPEG encoder.");
        }

        _codecContext = ffmpeg.avcodec_alloc_context3(codec);
        if (_codecContext == null)
        {
            throw new InvalidOperationException("Unable to allocate FFmpeg codec context.");
        }

        // If a step below fails, the catch disposes the object; pointer fields not yet assigned
        // are still null and the null checks in Dispose skip them.
        try
        {
            _codecContext->codec_id = AVCodecID.AV_CODEC_ID_MJPEG;
            _codecContext->codec_type = AVMediaType.AVMEDIA_TYPE_VIDEO;
            _codecContext->width = width;
            _codecContext->height = height;
            // A time base of 1/frameRate makes each PTS step one frame interval; for example, at
            // 30 fps, PTS 3 falls at 0.1 s.
            _codecContext->time_base = new AVRational { num = 1, den = frameRate };
            _codecContext->framerate = new AVRational { num = frameRate, den = 1 };
            _codecContext->pix_fmt = ResolveEncoderPixelFormat(codec);
            _codecContext->thread_count = ResolveEncoderThreadCount();
            _codecContext->thread_type = ffmpeg.FF_THREAD_SLICE;
            // Full JPEG range matches the YUVJ formats that ResolveEncoderPixelFormat tries first.
            _codecContext->color_range = AVColorRange.AVCOL_RANGE_JPEG;
            // Setting the QSCALE flag, global_quality in lambda units, and qmin equal to qmax pins
            // every frame to the same quantizer.
            var qscale = MapJpegQualityToQScale(jpegQuality);
            _codecContext->flags |= ffmpeg.AV_CODEC_FLAG_QSCALE;
            _codecContext->global_quality = ffmpeg.FF_QP2LAMBDA * qscale;
            _codecContext->qmin = qscale;
            _codecContext->qmax = qscale;

            ThrowIfError(ffmpeg.avcodec_open2(_codecContext, codec, null), "avcodec_open2");

            _frame = ffmpeg.av_frame_alloc();
            if (_frame == null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg frame.");
            }

            _frame->format = (int)_codecContext->pix_fmt;
            _frame->width = width;
            _frame->height = height;
            // Allocates the frame's planes once with 32-byte alignment; every Encode call reuses
            // them.
            ThrowIfError(ffmpeg.av_frame_get_buffer(_frame, 32), "av_frame_get_buffer");

            _packet = ffmpeg.av_packet_alloc();
            if (_packet == null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg packet.");
            }

            // Source and destination sizes are the same, so swscale only converts BGRA to the
            // chosen pixel format and does not resize.
            _swsContext = ffmpeg.sws_getContext(
                width,
                height,
                AVPixelFormat.AV_PIX_FMT_BGRA,
                width,
                height,
                _codecContext->pix_fmt,
                ffmpeg.SWS_BILINEAR,
                null,
                null,
                null
            );
            if (_swsContext == null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg swscale context.");
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public EncodedFrame Encode(ReadOnlySpan<byte> bgraData, int stride)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Rows may be padded, so the required length is stride * height; for example, width 100,
        // stride 416 and height 50 need 20,800 bytes.
        if (stride < _width * 4)
        {
            throw new ArgumentOutOfRangeException(nameof(stride), "Stride must be at least width * 4.");
        }

        var requiredBytes = stride * _height;
        if (bgraData.Length < requiredBytes)
        {
            throw new ArgumentException("BGRA buffer is smaller than the expected payload.", nameof(bgraData));
        }

        // Makes the reused frame writable before its planes are overwritten, in case the encoder
        // still holds a reference to the previous contents.
        ThrowIfError(ffmpeg.av_frame_make_writable(_frame), "av_frame_make_writable");

        // Pins the span for the native call; only plane 0 and its stride are filled because BGRA
        // is a single packed plane.
        fixed (byte* sourcePtr = bgraData)
        {
            byte_ptrArray4 source = default;
            int_array4 sourceStride = default;

            source[0] = sourcePtr;
            sourceStride[0] = stride;

            // sws_scale returns the height of the output slice; zero or a negative value is mapped
            // to -1 so that ThrowIfError treats it as a failure.
            ThrowIfError(
                ffmpeg.sws_scale(
                    _swsContext,
                    source,
                    sourceStride,
                    0,
                    _height,
                    _frame->data,
                    _frame->linesize
                ) <= 0
                    ? -1
                    : 0,
                "sws_scale"
            );
        }

        _frame->pts = _nextPts++;

        // Each frame is sent and exactly one packet is received; if the encoder returned EAGAIN
        // instead, ThrowIfError would throw because the code is negative.
        ThrowIfError(ffmpeg.avcodec_send_frame(_codecContext, _frame), "avcodec_send_frame");
        ThrowIfError(ffmpeg.avcodec_receive_packet(_codecContext, _packet), "avcodec_receive_packet");

        try
        {
            var encodedSize = _packet->size;
            // The packet bytes are copied into managed memory so the packet can be unreferenced in
            // finally and the returned array stays valid after the next Encode.
            var buffer = GC.AllocateUninitializedArray<byte>(encodedSize, pinned: false);
            Marshal.Copy((nint)_packet->data, buffer, 0, encodedSize);
            return new EncodedFrame(buffer, encodedSize);
        }
        finally
        {
            ffmpeg.av_packet_unref(_packet);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_packet != null)
        {
            // The free functions take a pointer's address and null it; readonly fields cannot have
            // their address taken here, so each is copied to a local first.
            var packet = _packet;
            ffmpeg.av_packet_free(&packet);
        }

        if (_frame != null)
        {
            var frame = _frame;
            ffmpeg.av_frame_free(&frame);
        }

        if (_codecContext != null)
        {
            var codecContext = _codecContext;
            ffmpeg.avcodec_free_context(&codecContext);
        }

        if (_swsContext != null)
        {
            ffmpeg.sws_freeContext(_swsContext);
        }
    }

    private static AVPixelFormat ResolveEncoderPixelFormat(AVCodec* codec)
    {
        // Full-range JPEG formats come first, then the limited-range YUV formats, each group
        // ordered from most to least chroma subsampling.
        AVPixelFormat[] preferredFormats =
        [
            AVPixelFormat.AV_PIX_FMT_YUVJ420P,
            AVPixelFormat.AV_PIX_FMT_YUVJ422P,
            AVPixelFormat.AV_PIX_FMT_YUVJ444P,
            AVPixelFormat.AV_PIX_FMT_YUV420P,
            AVPixelFormat.AV_PIX_FMT_YUV422P,
            AVPixelFormat.AV_PIX_FMT_YUV444P
        ];

        void* opaqueConfig = null;
        var supportedCount = 0;
        // Asks the codec which pixel formats it supports; passing a null context queries the codec
        // on its own.
        var result = ffmpeg.avcodec_get_supported_config(
            null,
            codec,
            AVCodecConfig.AV_CODEC_CONFIG_PIX_FORMAT,
            0,
            &opaqueConfig,
            &supportedCount
        );

        // If the query fails or returns no formats, YUVJ420P is used.
        if (result < 0 || opaqueConfig == null || supportedCount <= 0)
        {
            return AVPixelFormat.AV_PIX_FMT_YUVJ420P;
        }

        var supportedFormats = (AVPixelFormat*)opaqueConfig;
        // The outer loop runs over the preferences, so the first preferred format the codec
        // supports wins, whatever order the codec lists its formats in.
        for (var preferredIndex = 0; preferredIndex < preferredFormats.Length; preferredIndex++)
        {
            for (var supportedIndex = 0; supportedIndex < supportedCount; supportedIndex++)
            {
                if (supportedFormats[supportedIndex] == preferredFormats[preferredIndex])
                {
                    return supportedFormats[supportedIndex];
                }
            }
        }

        // If no preferred format matches, the first format the codec lists is used.
        return *supportedFormats;
    }

    /// <summary>
    /// Maps quality 1..100 linearly onto qscale 31..2, where a lower qscale means finer
    /// quantization: quality 100 gives 2, quality 1 gives 31, and quality 50 gives 31 - 49 * 29/99
    /// ≈ 16.65, which rounds to 17.
    /// </summary>
    private static int MapJpegQualityToQScale(int jpegQuality)
    {
        var clampedQuality = Math.Clamp(jpegQuality, 1, 100);
        return (int)Math.Round(
            31d - ((clampedQuality - 1d) * (29d / 99d)),
            MidpointRounding.AwayFromZero
        );
    }

    private static int ResolveEncoderThreadCount()
    {
        // Half the logical processors, kept within 1 to 8; for example, 12 processors give 6, 2
        // give 1 and 32 give 8.
        return Math.Clamp(Environment.ProcessorCount / 2, 1, 8);
    }

    private static void ThrowIfError(int errorCode, string operation)
    {
        if (errorCode >= 0)
        {
            return;
        }

        // Only negative codes throw; zero and positive results, such as counts, pass through.
        throw new InvalidOperationException($"{operation} failed: {FFmpegRuntime.GetErrorText(errorCode)}");
    }
}
