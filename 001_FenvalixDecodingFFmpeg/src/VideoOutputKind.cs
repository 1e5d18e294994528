/*
 * Lists output formats; Mjpeg is marked obsolete, so using it raises a build warning.
 */
namespace Fenvalix.Decoding.FFmpeg;

public enum VideoOutputKind
{
    Bgra32 = 0,

    [Obsolete("Use BGRA32 output from Fenvalix.Decoding.FFmpeg and encode the final composition in Fenvalix.Rendering.Skia.")]
    Mjpeg = 1
}
