// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: the event
// arguments the project reads, with only the members it reads.
namespace CefSharp;

public sealed class FrameLoadStartEventArgs(IFrame frame) : EventArgs
{
    public IFrame Frame { get; } = frame;
}

public sealed class FrameLoadEndEventArgs(IFrame frame) : EventArgs
{
    public IFrame Frame { get; } = frame;
}

public sealed class ConsoleMessageEventArgs : EventArgs
{
    public LogSeverity Level { get; init; }

    public string Source { get; init; } = string.Empty;

    public int Line { get; init; }

    public string Message { get; init; } = string.Empty;
}

public sealed class LoadErrorEventArgs : EventArgs
{
    public IFrame? Frame { get; init; }

    public int ErrorCode { get; init; }

    public string ErrorText { get; init; } = string.Empty;

    public string FailedUrl { get; init; } = string.Empty;
}

public sealed class OnPaintEventArgs(bool isPopup, IntPtr bufferHandle, int width, int height) : EventArgs
{
    public bool IsPopup { get; } = isPopup;

    public IntPtr BufferHandle { get; } = bufferHandle;

    public int Width { get; } = width;

    public int Height { get; } = height;
}
