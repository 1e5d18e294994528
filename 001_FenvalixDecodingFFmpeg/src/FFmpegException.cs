/*
 * Exception for a failed native call that keeps the operation name and the raw error code and adds
 * their readable text to the message.
 */
namespace Fenvalix.Decoding.FFmpeg;

public sealed class FFmpegException : Exception
{
    public FFmpegException(string operation, int errorCode)
        : base($"{operation} failed with error {errorCode}: {FFmpegRuntime.GetErrorText(errorCode)}")
    {
        Operation = operation;
        ErrorCode = errorCode;
    }

    public string Operation { get; }

    public int ErrorCode { get; }
}
