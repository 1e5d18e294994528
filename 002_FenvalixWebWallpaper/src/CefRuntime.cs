/*
 * Sets up the process-wide CEF runtime once, for windowless (offscreen) rendering, and only on
 * Windows. Concurrent callers are serialized by a one-slot semaphore around a double-checked flag.
 * A failed attempt leaves the flag false, so a later call tries again.
 */
using CefSharp;
using CefSharp.OffScreen;

namespace Fenvalix.WebWallpaper;

public static class CefRuntime
{
    private static readonly SemaphoreSlim InitializationGate = new(1, 1);
    private static bool _initialized;

    public static bool IsSupportedPlatform => OperatingSystem.IsWindows();

    public static async ValueTask EnsureInitializedAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!IsSupportedPlatform)
        {
            throw new PlatformNotSupportedException("CEF web wallpaper backend is only supported on Windows.");
        }

        // Fast path: after a success, callers return without touching the gate.
        if (_initialized)
        {
            return;
        }

        await InitializationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked again because another caller may have finished initializing while this one
            // waited.
            if (_initialized)
            {
                return;
            }

            Cef.EnableWaitForBrowsersToClose();
            var settings = new CefSettings
            {
                WindowlessRenderingEnabled = true,
                LogSeverity = LogSeverity.Disable
            };

            var initialized = await Cef.InitializeAsync(settings, performDependencyCheck: true, browserProcessHandler: null).ConfigureAwait(false);
            if (!initialized)
            {
                throw new InvalidOperationException("CEF runtime initialization failed.");
            }

            _initialized = true;
        }
        finally
        {
            // Runs even if initialization throws, so the gate is never left held.
            InitializationGate.Release();
        }
    }
}
