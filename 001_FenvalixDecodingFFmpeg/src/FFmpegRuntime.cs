using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace Fenvalix.Decoding.FFmpeg;

/// <summary>
/// Binds the FFmpeg native libraries once per process; the root path of the first call wins, and
/// without one FFmpeg.AutoGen looks in the application folder.
/// </summary>
internal static unsafe class FFmpegRuntime
{
    private static readonly object SyncRoot = new();
    private static bool _initialized;

    public static void Initialize(string? rootPath)
    {
        lock (SyncRoot)
        {
            if (_initialized)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(rootPath))
            {
                ffmpeg.RootPath = rootPath;
            }

            DynamicallyLoadedBindings.Initialize();
            _initialized = true;
        }
    }

    public static string GetErrorText(int errorCode)
    {
        const int bufferSize = 1024;
        var buffer = stackalloc byte[bufferSize];
        ffmpeg.av_strerror(errorCode, buffer, bufferSize);
        return Marshal.PtrToStringUTF8((nint)buffer) ?? string.Empty;
    }
}
