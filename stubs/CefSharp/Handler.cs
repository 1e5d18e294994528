// Stands in for CefSharp (Chromium Embedded Framework), which cannot be had here. The project only
// imports this namespace and uses none of its handlers; a namespace exists for another assembly
// only through a type, so it holds this empty one.
namespace CefSharp.Handler;

internal static class HandlerNamespace
{
}
