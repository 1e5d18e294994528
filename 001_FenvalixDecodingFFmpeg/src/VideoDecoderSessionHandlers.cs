/*
 * Declares four callback signatures, each taking the decoding session as its first argument.
 */
namespace Fenvalix.Decoding.FFmpeg;

/// <summary>
/// The in modifier passes the frame by readonly reference, so a handler cannot reassign it.
/// </summary>
public delegate void VideoFrameDecodedHandler(VideoDecoderSession session, in DecodedVideoFrame frame);

public delegate void VideoDecoderStatisticsHandler(VideoDecoderSession session, VideoDecoderStatistics statistics);

public delegate void VideoDecoderFaultHandler(VideoDecoderSession session, Exception exception);

public delegate void VideoDecoderStoppedHandler(VideoDecoderSession session);
