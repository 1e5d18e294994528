/*
 * Lists four scaling quality choices as integer values 0 through 3.
 */
namespace Fenvalix.Decoding.FFmpeg;

public enum FFmpegScaleQuality
{
    FastBilinear = 0,
    Bilinear = 1,
    Bicubic = 2,
    Lanczos = 3
}
