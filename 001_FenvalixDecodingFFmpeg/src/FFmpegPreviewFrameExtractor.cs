/*
 * Produces a single downscaled BGRA32 image from a media source. ExtractFirstFrame opens the
 * input, picks the best video stream and opens a decoder for it. It then reads packets until the
 * decoder yields a frame, and if the input ends first it drains the decoder once. ConvertFrame
 * fits that frame within the size limits and converts it into a packed managed buffer held by
 * VideoPreviewFrame. All native objects live in locals that a single finally block releases, so
 * they are freed on return and on every exception.
 */
using FFmpeg.AutoGen;

namespace Fenvalix.Decoding.FFmpeg;

/// <summary>
/// BGRA32 preview frame returned by <see cref="FFmpegPreviewFrameExtractor"/>.
/// </summary>
public sealed class VideoPreviewFrame
{
    /// <summary>
    /// Buffers built here have packed rows: Stride is Width * 4, and Buffer holds Stride * Height
    /// bytes.
    /// </summary>
    public required byte[] Buffer { get; init; }

    public required int Width { get; init; }

    public required int Height { get; init; }

    public required int Stride { get; init; }
}

/// <summary>
/// Opens a source, decodes the first available video frame, and returns it as a BGRA32 preview.
/// </summary>
public static unsafe class FFmpegPreviewFrameExtractor
{
    public static VideoPreviewFrame ExtractFirstFrame(string source, int maxWidth = 1280, int maxHeight = 1280, string? ffmpegRootPath = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);

        if (maxWidth <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxWidth));
        }

        if (maxHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(maxHeight));
        }

        FFmpegRuntime.Initialize(ffmpegRootPath);

        // Each local starts as null so the finally block frees only the objects that were created
        // before a return or failure.
        AVFormatContext* formatContext = null;
        AVCodecContext* codecContext = null;
        AVPacket* packet = null;
        AVFrame* frame = null;
        SwsContext* swsContext = null;

        try
        {
            ThrowIfError(ffmpeg.avformat_open_input(&formatContext, source, null, null), "avformat_open_input");
            ThrowIfError(ffmpeg.avformat_find_stream_info(formatContext, null), "avformat_find_stream_info");

            // A negative result means no usable video stream was found, and ThrowIfError turns it
            // into an exception; otherwise the result is the stream index.
            var streamIndex = ffmpeg.av_find_best_stream(formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, null, 0);
            ThrowIfError(streamIndex, "av_find_best_stream");

            var stream = formatContext->streams[streamIndex];
            var codec = ffmpeg.avcodec_find_decoder(stream->codecpar->codec_id);
            if (codec == null)
            {
                throw new InvalidOperationException("Unable to find a video decoder for the selected source.");
            }

            codecContext = ffmpeg.avcodec_alloc_context3(codec);
            if (codecContext == null)
            {
                throw new InvalidOperationException("Unable to allocate an FFmpeg codec context.");
            }

            // Copies the stream's codec parameters, such as its dimensions, into the context
            // before the decoder is opened.
            ThrowIfError(ffmpeg.avcodec_parameters_to_context(codecContext, stream->codecpar), "avcodec_parameters_to_context");
            ThrowIfError(ffmpeg.avcodec_open2(codecContext, codec, null), "avcodec_open2");

            packet = ffmpeg.av_packet_alloc();
            if (packet == null)
            {
                throw new InvalidOperationException("Unable to allocate an FFmpeg packet.");
            }

            frame = ffmpeg.av_frame_alloc();
            if (frame == null)
            {
                throw new InvalidOperationException("Unable to allocate an FFmpeg frame.");
            }

            while (true)
            {
                var readResult = ffmpeg.av_read_frame(formatContext, packet);
                // End of input leaves the loop so the decoder can be drained below; any other
                // negative read result throws.
                if (readResult == ffmpeg.AVERROR_EOF)
                {
                    break;
                }

                ThrowIfError(readResult, "av_read_frame");

                // Packets from other streams are released and skipped.
                if (packet->stream_index != streamIndex)
                {
                    ffmpeg.av_packet_unref(packet);
                    continue;
                }

                ThrowIfError(ffmpeg.avcodec_send_packet(codecContext, packet), "avcodec_send_packet");
                // The packet is unreferenced right after sending so the next av_read_frame can
                // fill it again.
                ffmpeg.av_packet_unref(packet);

                var receiveResult = ffmpeg.avcodec_receive_frame(codecContext, frame);
                // EAGAIN means the decoder needs more input before it can emit a frame, so reading
                // continues.
                if (receiveResult == ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    continue;
                }

                ThrowIfError(receiveResult, "avcodec_receive_frame");

                // The preview owns its own managed buffer, so the frame can be unreferenced and
                // every native object freed before the caller uses it.
                var previewFrame = ConvertFrame(frame, maxWidth, maxHeight, ref swsContext);
                ffmpeg.av_frame_unref(frame);
                return previewFrame;
            }

            // Sending a null packet starts draining, so a frame still held inside the decoder can
            // come out when the input ended before one was emitted.
            ThrowIfError(ffmpeg.avcodec_send_packet(codecContext, null), "avcodec_send_packet(flush)");
            var flushResult = ffmpeg.avcodec_receive_frame(codecContext, frame);
            // Only one receive is tried after draining; EOF or EAGAIN means no frame, and control
            // falls through to the exception.
            if (flushResult != ffmpeg.AVERROR_EOF && flushResult != ffmpeg.AVERROR(ffmpeg.EAGAIN))
            {
                ThrowIfError(flushResult, "avcodec_receive_frame(flush)");
                var previewFrame = ConvertFrame(frame, maxWidth, maxHeight, ref swsContext);
                ffmpeg.av_frame_unref(frame);
                return previewFrame;
            }

            throw new InvalidOperationException("Unable to decode a preview frame from the selected video source.");
        }
        finally
        {
            // The swscale context is freed first and the format context last; the free functions
            // that take an address also null the local.
            if (swsContext != null)
            {
                ffmpeg.sws_freeContext(swsContext);
            }

            if (packet != null)
            {
                ffmpeg.av_packet_free(&packet);
            }

            if (frame != null)
            {
                ffmpeg.av_frame_free(&frame);
            }

            if (codecContext != null)
            {
                ffmpeg.avcodec_free_context(&codecContext);
            }

            if (formatContext != null)
            {
                ffmpeg.avformat_close_input(&formatContext);
            }
        }
    }

    private static VideoPreviewFrame ConvertFrame(AVFrame* frame, int maxWidth, int maxHeight, ref SwsContext* swsContext)
    {
        var sourceWidth = frame->width;
        var sourceHeight = frame->height;
        // The scale fits the frame inside maxWidth by maxHeight, keeps the aspect ratio and never
        // enlarges: with limits 1280x1280, a 1920x1080 frame gets min(1, 0.667, 1.185) = 0.667 and
        // becomes 1280x720.
        var scale = Math.Min(1d, Math.Min((double)maxWidth / sourceWidth, (double)maxHeight / sourceHeight));
        // Taking the maximum with 1 keeps a very thin source from rounding a dimension down to
        // zero.
        var outputWidth = Math.Max(1, (int)Math.Round(sourceWidth * scale));
        var outputHeight = Math.Max(1, (int)Math.Round(sourceHeight * scale));
        var stride = outputWidth * 4;
        // The buffer is not zeroed; its contents come from sws_scale below.
        var buffer = GC.AllocateUninitializedArray<byte>(stride * outputHeight);

        // sws_getCachedContext reuses the passed context when the parameters match, and otherwise
        // frees it and builds a new one; writing the result back through ref lets the caller's
        // finally free whichever context is current.
        swsContext = ffmpeg.sws_getCachedContext(
            swsContext,
            sourceWidth,
            sourceHeight,
            (AVPixelFormat)frame->format,
            outputWidth,
            outputHeight,
            AVPixelFormat.AV_PIX_FMT_BGRA,
            ffmpeg.SWS_BILINEAR,
            null,
            null,
            null
        );

        if (swsContext == null)
        {
            throw new InvalidOperationException("Unable to allocate FFmpeg swscale context for preview extraction.");
        }

        fixed (byte* bufferPtr = buffer)
        {
            byte_ptrArray4 destination = default;
            int_array4 destinationStride = default;

            destination[0] = bufferPtr;
            destinationStride[0] = stride;

            // As in the encoder, a returned slice height of zero or less is mapped to -1 so that
            // ThrowIfError treats it as a failure.
            ThrowIfError(
                ffmpeg.sws_scale(
                    swsContext,
                    frame->data,
                    frame->linesize,
                    0,
                    sourceHeight,
                    destination,
                    destinationStride
                ) <= 0
                    ? -1
                    : 0,
                "sws_scale"
            );
        }

        return new VideoPreviewFrame
        {
            Buffer = buffer,
            Width = outputWidth,
            Height = outputHeight,
            Stride = stride
        };
    }

    /// <summary>
    /// Any negative FFmpeg code becomes an InvalidOperationException that carries the operation
    /// name and FFmpegRuntime's error text.
    /// </summary>
    private static void ThrowIfError(int errorCode, string operation)
    {
        if (errorCode < 0)
        {
            throw new InvalidOperationException($"{operation} failed: {FFmpegRuntime.GetErrorText(errorCode)}");
        }
    }
}
