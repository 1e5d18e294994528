/*
 * Names four rotations whose numeric values equal their angle in degrees.
 */
namespace Fenvalix.Decoding.FFmpeg;

public enum VideoFrameRotation
{
    Rotate0 = 0,
    Rotate90 = 90,
    Rotate180 = 180,
    Rotate270 = 270
}
