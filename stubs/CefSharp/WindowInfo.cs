// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here: how a browser
// would be placed as a native child window. There is no engine to create that window.
using CefSharp.Structs;

namespace CefSharp
{
    public sealed class WindowInfo
    {
        public void SetAsChild(IntPtr parentHandle, Rect windowBounds)
        {
        }
    }
}

namespace CefSharp.Structs
{
    public readonly record struct Rect(int X, int Y, int Width, int Height);
}
