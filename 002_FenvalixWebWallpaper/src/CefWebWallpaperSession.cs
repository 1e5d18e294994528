/*
 * Renders a web wallpaper in an offscreen Chromium browser through CefSharp and passes each
 * non-popup painted BGRA frame to FrameReady subscribers. StartAsync and StopAsync take a static
 * gate, so browser creation and teardown never overlap across sessions, and a start waits until at
 * least 300 ms have passed since the last browser dispose. When the main frame finishes loading,
 * background page setup waits for the script context, resets margins, pushes user properties for
 * web projects and then marks the page ready. After that, runtime data snapshots from the optional
 * provider are pushed into page-side listener functions by one queued loop at a time. Paint
 * timings feed the running averages that GetStatistics reports.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using CefSharp;
using CefSharp.OffScreen;
using Fenvalix.Core;
using Fenvalix.RuntimeData.Abstractions;
using Fenvalix.WebWallpaper.Abstractions;

namespace Fenvalix.WebWallpaper;

/// <summary>
/// A session holds at most one browser, one local server and one lifetime token source at a time,
/// all in fields guarded by syncRoot. Event handlers and background loops compare the browser they
/// were started for with the current one, so work tied to a replaced or stopped browser stops or is
/// ignored.
/// </summary>
public sealed class CefWebWallpaperSession : IWebWallpaperSession
{
    /// <summary>
    /// Playback codes sent to the page. They match the PLAYBACK_PLAYING, PLAYBACK_PAUSED and
    /// PLAYBACK_STOPPED defaults (0, 1, 2) that the bootstrap script defines, so both sides read
    /// the same numbers.
    /// </summary>
    private const int WallpaperPlaybackPlaying = 0;
    private const int WallpaperPlaybackPaused = 1;
    private const int WallpaperPlaybackStopped = 2;
    /// <summary>
    /// Static and shared by every session, so only one start or stop runs at a time in the process.
    /// </summary>
    private static readonly SemaphoreSlim BrowserLifecycleGate = new(1, 1);
    /// <summary>
    /// Stopwatch timestamp of the last browser dispose done by StopAsync in any session. Zero means
    /// no dispose yet, and DelayAfterRecentDisposeAsync then skips its wait.
    /// </summary>
    private static long lastBrowserDisposeTimestamp;
    /// <summary>
    /// Sent to the page when there is no album art file or it cannot be decoded: an empty image
    /// string with a fixed dark palette and white text colours.
    /// </summary>
    private static readonly WebWallpaperThumbnailPayload EmptyThumbnailPayload = new(
        string.Empty,
        "#202020",
        "#404040",
        "#606060",
        "#FFFFFF",
        "#FFFFFF");
    /// <summary>
    /// Web defaults give camelCase names, so record properties such as PrimaryColor reach the page
    /// as primaryColor.
    /// </summary>
    private static readonly JsonSerializerOptions WebPayloadJsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Guards browser, localWebServer, lifetimeCancellationTokenSource, isRunning, pageReady and
    /// runtimeApplyLoopQueued. When it is held together with runtimeDataSyncRoot, it is always
    /// taken first.
    /// </summary>
    private readonly object syncRoot = new();
    /// <summary>
    /// Guards latestRuntimeDataSnapshot and appliedRuntimeDataTimestamp. Provider callbacks only
    /// need this lock, not syncRoot.
    /// </summary>
    private readonly object runtimeDataSyncRoot = new();
    /// <summary>
    /// Guards the frame count and both averages. Paint callbacks, GetStatistics and the initial
    /// repaint loop all read or write them.
    /// </summary>
    private readonly object statisticsSyncRoot = new();

    private ChromiumWebBrowser? browser;
    private LocalWebWallpaperServer? localWebServer;
    private CancellationTokenSource? lifetimeCancellationTokenSource;
    /// <summary>
    /// Newest snapshot from the provider. Each update replaces it, so the apply loop only ever
    /// sends the most recent one.
    /// </summary>
    private RuntimeDataSnapshot latestRuntimeDataSnapshot = RuntimeDataSnapshot.Empty;
    /// <summary>
    /// Timestamp of the last snapshot pushed to the page. Each main-frame load resets it to
    /// MinValue, which makes the current snapshot count as pending for the new page.
    /// </summary>
    private DateTimeOffset appliedRuntimeDataTimestamp = DateTimeOffset.MinValue;
    private bool disposed;
    /// <summary>
    /// Set only at the end of page initialization and cleared on every main-frame load start or
    /// stop. Runtime data pushes need it to be true.
    /// </summary>
    private bool pageReady;
    /// <summary>
    /// True from the moment an apply loop is queued until that loop's finally block runs. This
    /// keeps each session to at most one loop.
    /// </summary>
    private bool runtimeApplyLoopQueued;
    private bool isRunning;
    /// <summary>
    /// Incremented for every dispatched frame. It is never reset, so frame indices keep rising
    /// across stops and restarts.
    /// </summary>
    private long frameIndex;
    /// <summary>
    /// This field and the signatures below it hold per-page delivery state. FrameLoadStart clears
    /// them, so a new page receives every value again.
    /// </summary>
    private bool lastAudioSpectrumHadData;
    private bool firstNonSilentAudioInputLogged;
    private string? lastAudioDeliveryState;
    private string? lastMediaStatusSignature;
    private string? lastMediaPropertiesSignature;
    private string? lastMediaPlaybackSignature;
    private string? lastMediaTimelineSignature;
    private string? lastMediaThumbnailSignature;
    private bool runtimeBridgeDiagnosticLogged;
    /// <summary>
    /// Counts frames that reached OnBrowserPaint dispatch. The initial repaint loop reads it to
    /// detect the first frame.
    /// </summary>
    private long statisticsFrameCount;
    private double averageProcessMilliseconds;
    private double averageDispatchMilliseconds;

    /// <summary>
    /// The current snapshot is read at once so the first page load already has data to apply. The
    /// event subscription made here is removed in DisposeAsync.
    /// </summary>
    public CefWebWallpaperSession(WebWallpaperSourceOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        Options = options;
        if (Options.RuntimeDataProvider is { } runtimeDataProvider)
        {
            latestRuntimeDataSnapshot = runtimeDataProvider.GetSnapshot();
            runtimeDataProvider.SnapshotUpdated += OnRuntimeDataProviderSnapshotUpdated;
        }
    }

    public event WebWallpaperFrameReadyHandler? FrameReady;

    public WebWallpaperSourceOptions Options { get; }

    public bool IsRunning
    {
        get
        {
            lock (syncRoot)
            {
                return isRunning;
            }
        }
    }

    /// <summary>
    /// Capture time is reported as zero because no capture step is timed. Frames arrive directly as
    /// CEF paint buffers.
    /// </summary>
    public WebWallpaperStatistics GetStatistics()
    {
        lock (statisticsSyncRoot)
        {
            return new WebWallpaperStatistics
            {
                BackendName = "Cef",
                FrameCount = statisticsFrameCount,
                AverageCaptureMilliseconds = 0,
                AverageProcessMilliseconds = averageProcessMilliseconds,
                AverageDispatchMilliseconds = averageDispatchMilliseconds
            };
        }
    }

    /// <summary>
    /// Starts the browser only if the session is not already running, and loads the resolved start
    /// URL. Page initialization happens later, in the FrameLoadEnd handler.
    /// </summary>
    public async ValueTask StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        Options.Validate();
        cancellationToken.ThrowIfCancellationRequested();
        // The shared CEF runtime must be initialized before a ChromiumWebBrowser can be created.
        // This runs before the gate is taken.
        await CefRuntime.EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        // If this wait is canceled it throws before the try block, so the gate is not released for
        // a wait that never acquired it.
        await BrowserLifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // These locals track only the objects this call creates. The catch block can then tear
        // down its own work without touching state another call installed.
        ChromiumWebBrowser? browserToDispose = null;
        CancellationTokenSource? lifetimeCancellationTokenSource = null;

        try
        {
            // Gives the previous browser, in this or another session, at least 300 ms after its
            // dispose before a new one is created.
            await DelayAfterRecentDisposeAsync(cancellationToken).ConfigureAwait(false);

            lock (syncRoot)
            {
                // A start on a running session is a no-op. The return still passes through
                // finally, which releases the gate.
                if (isRunning)
                {
                    return;
                }
            }

            // Linked to the caller's token, so cancelling either that token or the source itself
            // (on stop) cancels page initialization and the runtime apply loops.
            lifetimeCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Frame rate is clamped to 1–60. For example, a target of 144 becomes 60 and 0 becomes
            // 1.
            var browserSettings = new BrowserSettings(false)
            {
                WindowlessFrameRate = Math.Clamp(Options.TargetFrameRate, 1, 60)
            };
            // The browser is built with an empty address and without automatic creation. This lets
            // size, handlers and the bootstrap injection be set before CreateBrowserAsync. Width
            // and height are forced to at least 1 pixel.
            browserToDispose = new ChromiumWebBrowser(
                string.Empty,
                browserSettings,
                automaticallyCreateBrowser: false)
            {
                Size = new System.Drawing.Size(Math.Max(1, Options.OutputWidth), Math.Max(1, Options.OutputHeight)),
                RenderProcessMessageHandler = new BootstrapRenderProcessMessageHandler(
                    BuildWallpaperCompatibilityBootstrapScript())
            };
            // Handlers are attached before the browser is created so no early paint or load event
            // is missed. CleanupBrowserAsync removes these same five handlers.
            browserToDispose.Paint += OnBrowserPaint;
            browserToDispose.FrameLoadStart += OnBrowserFrameLoadStart;
            browserToDispose.FrameLoadEnd += OnBrowserFrameLoadEnd;
            browserToDispose.ConsoleMessage += OnPageConsole;
            browserToDispose.LoadError += OnPageLoadError;

            // The browser is published before creation and load. Otherwise the handlers'
            // ReferenceEquals(browser, sender) checks would reject events raised during startup.
            lock (syncRoot)
            {
                browser = browserToDispose;
                this.lifetimeCancellationTokenSource = lifetimeCancellationTokenSource;
                pageReady = false;
                isRunning = true;
            }

            await browserToDispose.CreateBrowserAsync().ConfigureAwait(false);
            // Resized again after creation at scale factor 1, so the first rendered frames use the
            // configured output size.
            await browserToDispose.ResizeAsync(
                Math.Max(1, Options.OutputWidth),
                Math.Max(1, Options.OutputHeight),
                1f).ConfigureAwait(false);
            // ResolveStartUrl may create a local server and store it in localWebServer. StopAsync
            // later detaches and disposes it.
            var startUrl = ResolveStartUrl();
            browserToDispose.Load(startUrl);
        }
        catch (Exception exception)
        {
            // Fields are cleared only while they still hold this call's objects. isRunning and
            // pageReady are reset because this call had set them.
            lock (syncRoot)
            {
                if (ReferenceEquals(browser, browserToDispose))
                {
                    browser = null;
                }

                if (ReferenceEquals(this.lifetimeCancellationTokenSource, lifetimeCancellationTokenSource))
                {
                    this.lifetimeCancellationTokenSource = null;
                }

                isRunning = false;
                pageReady = false;
            }

            if (browserToDispose is not null)
            {
                await CleanupBrowserAsync(browserToDispose).ConfigureAwait(false);
            }

            if (lifetimeCancellationTokenSource is not null)
            {
                // Cancelled before it is disposed, so any background work already holding the
                // token sees cancellation rather than a disposed source.
                lifetimeCancellationTokenSource.Cancel();
                lifetimeCancellationTokenSource.Dispose();
            }

            // Rethrows the original exception with its stack trace kept, after cleanup has
            // finished.
            ExceptionDispatchInfo.Capture(exception).Throw();
        }
        finally
        {
            BrowserLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Detaches every resource under the lock first. From that point, handlers and loops see no
    /// browser and stop. Cancellation, browser teardown, server dispose and token disposal then
    /// follow in that order, outside the lock.
    /// </summary>
    public async ValueTask StopAsync(CancellationToken cancellationToken = default)
    {
        ChromiumWebBrowser? browserToDispose;
        LocalWebWallpaperServer? localServerToDispose;
        CancellationTokenSource? lifetimeCancellationTokenSource;

        await BrowserLifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Checked after the gate is held. A cancellation here still releases the gate through
            // finally.
            cancellationToken.ThrowIfCancellationRequested();

            lock (syncRoot)
            {
                browserToDispose = browser;
                localServerToDispose = localWebServer;
                lifetimeCancellationTokenSource = this.lifetimeCancellationTokenSource;
                browser = null;
                localWebServer = null;
                this.lifetimeCancellationTokenSource = null;
                isRunning = false;
                pageReady = false;
                runtimeApplyLoopQueued = false;
            }

            // Cancelling first stops page initialization and apply loops before the browser they
            // use is closed.
            lifetimeCancellationTokenSource?.Cancel();

            if (browserToDispose is not null)
            {
                await CleanupBrowserAsync(browserToDispose).ConfigureAwait(false);
                // Recorded only when a browser was actually torn down. The next StartAsync in any
                // session waits against this time.
                Interlocked.Exchange(ref lastBrowserDisposeTimestamp, Stopwatch.GetTimestamp());
            }

            if (localServerToDispose is not null)
            {
                await localServerToDispose.DisposeAsync().ConfigureAwait(false);
            }

            // Disposed last, once cancellation has been signalled and the browser and server are
            // gone.
            lifetimeCancellationTokenSource?.Dispose();
        }
        finally
        {
            BrowserLifecycleGate.Release();
        }
    }

    /// <summary>
    /// Repeat calls return at once. Marking disposed first makes later StartAsync calls throw.
    /// Unsubscribing before stopping keeps provider updates from queueing new work during teardown.
    /// Clearing FrameReady drops every frame subscriber.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        UnsubscribeRuntimeDataProvider();
        await StopAsync().ConfigureAwait(false);
        FrameReady = null;
    }

    /// <summary>
    /// A null snapshot is stored as RuntimeDataSnapshot.Empty. Queueing is a no-op until the page
    /// is ready, but the stored snapshot is still used once it is.
    /// </summary>
    private void OnRuntimeDataProviderSnapshotUpdated(object? sender, RuntimeDataChangedEventArgs e)
    {
        lock (runtimeDataSyncRoot)
        {
            latestRuntimeDataSnapshot = e.Snapshot ?? RuntimeDataSnapshot.Empty;
        }

        QueueRuntimeSnapshotApply();
    }

    private void UnsubscribeRuntimeDataProvider()
    {
        if (Options.RuntimeDataProvider is { } runtimeDataProvider)
        {
            runtimeDataProvider.SnapshotUpdated -= OnRuntimeDataProviderSnapshotUpdated;
        }
    }

    /// <summary>
    /// Skips popups and empty sizes. Stride assumes 4 bytes per BGRA pixel, so a 1920-wide frame
    /// has a 7680-byte stride. The two timestamps are taken back to back, so the process average
    /// stays near zero and the dispatch average measures time spent in FrameReady subscribers.
    /// </summary>
    private void OnBrowserPaint(object? sender, OnPaintEventArgs e)
    {
        if (e.IsPopup || e.Width <= 0 || e.Height <= 0)
        {
            return;
        }

        var processStartedAt = Stopwatch.GetTimestamp();
        var stride = e.Width * 4;
        var dispatchStartedAt = Stopwatch.GetTimestamp();

        FrameReady?.Invoke(this, new WebWallpaperFrame
        {
            BufferHandle = e.BufferHandle,
            Width = e.Width,
            Height = e.Height,
            Stride = stride,
            PixelFormat = WebWallpaperPixelFormat.Bgra32,
            FrameIndex = Interlocked.Increment(ref frameIndex),
            Timestamp = DateTimeOffset.UtcNow
        });

        // Also increments the frame count that the initial repaint loop watches.
        UpdateStatistics(Stopwatch.GetElapsedTime(processStartedAt, dispatchStartedAt), Stopwatch.GetElapsedTime(dispatchStartedAt));
    }

    /// <summary>
    /// Runs on every main-frame navigation or reload of the current browser. It drops page
    /// readiness and all per-page delivery state so the new page is initialized and sent every
    /// value again. Clearing runtimeApplyLoopQueued lets a new loop start for the new page, while
    /// any old loop exits on its pageReady check.
    /// </summary>
    private void OnBrowserFrameLoadStart(object? sender, FrameLoadStartEventArgs e)
    {
        if (!e.Frame.IsMain)
        {
            return;
        }

        lock (syncRoot)
        {
            if (!ReferenceEquals(browser, sender))
            {
                return;
            }

            pageReady = false;
            runtimeApplyLoopQueued = false;
        }

        lock (runtimeDataSyncRoot)
        {
            // With MinValue as the applied timestamp, the latest snapshot counts as pending once
            // the new page becomes ready.
            appliedRuntimeDataTimestamp = DateTimeOffset.MinValue;
        }

        lastAudioSpectrumHadData = false;
        firstNonSilentAudioInputLogged = false;
        lastAudioDeliveryState = null;
        lastMediaStatusSignature = null;
        lastMediaPropertiesSignature = null;
        lastMediaPlaybackSignature = null;
        lastMediaTimelineSignature = null;
        lastMediaThumbnailSignature = null;
        runtimeBridgeDiagnosticLogged = false;
    }

    private void OnBrowserFrameLoadEnd(object? sender, FrameLoadEndEventArgs e)
    {
        // Subframe loads and events from senders that are not ChromiumWebBrowser are ignored.
        if (!e.Frame.IsMain || sender is not ChromiumWebBrowser currentBrowser)
        {
            return;
        }

        CancellationToken token;
        lock (syncRoot)
        {
            // The token is captured only for the current running browser. A stopped session has no
            // token source and skips initialization.
            if (!ReferenceEquals(browser, currentBrowser) || lifetimeCancellationTokenSource is null)
            {
                return;
            }

            token = lifetimeCancellationTokenSource.Token;
        }

        // Initialization runs on the thread pool so the CEF event thread is not blocked.
        // Cancellation, including the replaced-browser case from WaitForJavascriptReadyAsync, ends
        // it silently. Other failures are logged.
        _ = Task.Run(async () =>
        {
            try
            {
                await InitializePageAfterLoadAsync(currentBrowser, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                FenvalixLogger.Warn($"CEF web wallpaper page initialization failed: {exception.Message}");
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Steps run in a fixed order: script context ready, bridge state logged, margins reset, user
    /// properties pushed, page marked ready, then the repaint loop and snapshot apply are queued.
    /// </summary>
    private async Task InitializePageAfterLoadAsync(ChromiumWebBrowser currentBrowser, CancellationToken cancellationToken)
    {
        await WaitForJavascriptReadyAsync(currentBrowser, cancellationToken).ConfigureAwait(false);
        await LogPageBridgeStateAsync(currentBrowser, cancellationToken).ConfigureAwait(false);

        // Runs with requirePageReady false because pageReady stays false until the end of this
        // method.
        var marginReset = await ExecuteScriptSafeAsync(
            currentBrowser,
            """
            (() => {
              document.documentElement.style.margin = '0';
              if (document.body) {
                document.body.style.margin = '0';
                document.body.style.overflow = 'hidden';
              }
            })();
            """,
            cancellationToken,
            requirePageReady: false).ConfigureAwait(false);
        // A false result means the browser was replaced, the script context was unavailable or the
        // script failed. Initialization then stops and the page is never marked ready.
        if (!marginReset)
        {
            return;
        }

        // Only web projects receive user properties and the unpause call. Any other project kind
        // skips straight to being marked ready.
        if (Options.ProjectKind is WebWallpaperProjectKind.WebProject)
        {
            // Both values pass through JsonSerializer so they are embedded as valid script
            // literals. The script then JSON.parses the user properties value.
            var userPropertiesJson = JsonSerializer.Serialize(WallpaperPropertyBridge.BuildUserPropertiesJson(Options));
            var targetFrameRateJson = JsonSerializer.Serialize(Options.TargetFrameRate);

            _ = await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const userPropertiesJson = {{userPropertiesJson}};
                  const targetFrameRate = {{targetFrameRateJson}};
                  const parsed = JSON.parse(userPropertiesJson);
                  if (window.wallpaperPropertyListener?.applyUserProperties) {
                    window.wallpaperPropertyListener.applyUserProperties(parsed);
                  }

                  if (window.wallpaperPropertyListener?.setPaused) {
                    window.wallpaperPropertyListener.setPaused(false);
                  }

                  window.__fenvalixTargetFrameRate = targetFrameRate;
                })();
                """,
                cancellationToken,
                requirePageReady: false).ConfigureAwait(false);
        }

        // Checked again because the browser can be replaced or stopped while the awaits above are
        // in progress.
        lock (syncRoot)
        {
            if (!ReferenceEquals(browser, currentBrowser))
            {
                return;
            }

            pageReady = true;
        }

        // Queued only after pageReady is true, since QueueRuntimeSnapshotApply does nothing before
        // that.
        QueueInitialRepaintLoop(currentBrowser, cancellationToken);
        QueueRuntimeSnapshotApply();
    }

    /// <summary>
    /// Requests a view invalidation up to 20 times, 100 ms apart (about 2 seconds), until the frame
    /// count shows a painted frame. That count is session-wide and never reset, so after a restart
    /// that already produced frames, the loop returns on its first check.
    /// </summary>
    private void QueueInitialRepaintLoop(ChromiumWebBrowser currentBrowser, CancellationToken cancellationToken)
    {
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 20; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();

                lock (statisticsSyncRoot)
                {
                    if (statisticsFrameCount > 0)
                    {
                        return;
                    }
                }

                TryRequestRepaint(currentBrowser);
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }

            lock (statisticsSyncRoot)
            {
                if (statisticsFrameCount <= 0)
                {
                    FenvalixLogger.Warn("CEF web wallpaper did not produce any frame during initial repaint window.");
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Polls every 25 ms up to 200 times, about 5 seconds. A replaced browser raises
    /// OperationCanceledException, which the caller ignores. Running out of attempts raises
    /// TimeoutException, which the caller logs.
    /// </summary>
    private async Task WaitForJavascriptReadyAsync(ChromiumWebBrowser currentBrowser, CancellationToken cancellationToken)
    {
        const int maxAttempts = 200;

        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lock (syncRoot)
            {
                if (!ReferenceEquals(browser, currentBrowser))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            if (currentBrowser.CanExecuteJavascriptInMainFrame)
            {
                return;
            }

            await Task.Delay(25, cancellationToken).ConfigureAwait(false);
        }

        throw new TimeoutException("CEF web wallpaper javascript context was not ready in time.");
    }

    private void QueueRuntimeSnapshotApply()
    {
        ChromiumWebBrowser? currentBrowser;
        CancellationToken cancellationToken;

        lock (syncRoot)
        {
            // Does nothing until the page is ready, after stop, or while a loop is already queued.
            // Snapshots that arrive during a running loop are picked up by that loop or by the
            // requeue in its finally block.
            if (!pageReady || browser is null || lifetimeCancellationTokenSource is null || runtimeApplyLoopQueued)
            {
                return;
            }

            runtimeApplyLoopQueued = true;
            currentBrowser = browser;
            cancellationToken = lifetimeCancellationTokenSource.Token;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await ApplyRuntimeSnapshotLoopAsync(currentBrowser, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                FenvalixLogger.Warn($"CEF web wallpaper runtime bridge failed: {exception.Message}");
            }
            finally
            {
                // Requeues only for the same browser. Monitor locks are reentrant, so calling
                // QueueRuntimeSnapshotApply while holding syncRoot is allowed, and the nested call
                // sees the flag just cleared.
                lock (syncRoot)
                {
                    if (ReferenceEquals(browser, currentBrowser))
                    {
                        runtimeApplyLoopQueued = false;
                        if (pageReady && HasPendingRuntimeSnapshotUnsafe())
                        {
                            QueueRuntimeSnapshotApply();
                        }
                    }
                }
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Sends only the newest snapshot each pass. Snapshots that arrive during one apply are
    /// skipped, except the last. For example, with applied time T1 and latest T3, it applies T3 and
    /// records T3; the next pass finds T3 not newer and exits.
    /// </summary>
    private async Task ApplyRuntimeSnapshotLoopAsync(ChromiumWebBrowser currentBrowser, CancellationToken cancellationToken)
    {
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            lock (syncRoot)
            {
                if (!ReferenceEquals(browser, currentBrowser) || !pageReady)
                {
                    break;
                }
            }

            RuntimeDataSnapshot snapshot;
            DateTimeOffset lastAppliedTimestamp;
            lock (runtimeDataSyncRoot)
            {
                snapshot = latestRuntimeDataSnapshot;
                lastAppliedTimestamp = appliedRuntimeDataTimestamp;
            }

            // An equal or older timestamp means nothing new, which also covers an empty snapshot
            // after a reset to MinValue having the same timestamp.
            if (snapshot.Timestamp <= lastAppliedTimestamp)
            {
                break;
            }

            await ApplyRuntimeSnapshotAsync(currentBrowser, snapshot, cancellationToken).ConfigureAwait(false);

            lock (runtimeDataSyncRoot)
            {
                // The applied timestamp only moves forward, so it never goes back to a snapshot
                // older than one already recorded.
                if (snapshot.Timestamp > appliedRuntimeDataTimestamp)
                {
                    appliedRuntimeDataTimestamp = snapshot.Timestamp;
                }
            }
        }
    }

    /// <summary>
    /// Compares the latest snapshot timestamp with the last applied one under runtimeDataSyncRoot.
    /// It is called while syncRoot is held, which keeps the syncRoot-then-runtimeDataSyncRoot lock
    /// order.
    /// </summary>
    private bool HasPendingRuntimeSnapshotUnsafe()
    {
        lock (runtimeDataSyncRoot)
        {
            return latestRuntimeDataSnapshot.Timestamp > appliedRuntimeDataTimestamp;
        }
    }

    private async Task ApplyRuntimeSnapshotAsync(
        ChromiumWebBrowser currentBrowser,
        RuntimeDataSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // Audio is sent before the media fields on each applied snapshot.
        await ApplyAudioSpectrumAsync(currentBrowser, snapshot, cancellationToken).ConfigureAwait(false);
        await ApplyMediaIntegrationAsync(currentBrowser, snapshot, cancellationToken).ConfigureAwait(false);
    }

    private async Task ApplyAudioSpectrumAsync(
        ChromiumWebBrowser currentBrowser,
        RuntimeDataSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        // A snapshot that has spectrum data is pushed on every apply, even if the values did not
        // change.
        var spectrumHasData = TryGetSpectrum(snapshot, out var spectrum);
        if (!spectrumHasData)
        {
            // With no data now and none last time, nothing is sent. Only the first missing
            // snapshot after data sends one all-zero 128-bucket array, so the page receives
            // silence once.
            if (!lastAudioSpectrumHadData)
            {
                return;
            }

            lastAudioSpectrumHadData = false;
            spectrum = new double[128];
        }
        else
        {
            lastAudioSpectrumHadData = true;
            // The info log fires once per page load, on the first spectrum with any bucket above
            // 0.001.
            if (!firstNonSilentAudioInputLogged &&
                spectrum.Any(static value => value > 0.001d))
            {
                firstNonSilentAudioInputLogged = true;
                FenvalixLogger.Info("Web wallpaper received first non-silent audio spectrum from runtime data.");
            }
        }

        var spectrumJson = JsonSerializer.Serialize(spectrum);

        cancellationToken.ThrowIfCancellationRequested();

        // Rechecked after the spectrum work, so a stopped or reloading browser receives nothing.
        lock (syncRoot)
        {
            if (!ReferenceEquals(browser, currentBrowser) || !pageReady)
            {
                return;
            }
        }

        if (!currentBrowser.CanExecuteJavascriptInMainFrame)
        {
            LogAudioDeliveryState("javascript-unavailable");
            return;
        }

        // The script returns a status string rather than throwing. A missing listener or a
        // listener exception becomes a delivery state for logging.
        var response = await currentBrowser
            .EvaluateScriptAsync(
                $$"""
                (() => {
                  const audioArray = {{spectrumJson}};
                  const listener = window.__fenvalixAudioListener;
                  if (typeof listener !== 'function') {
                    return 'listener-missing';
                  }
                  try {
                    listener(audioArray);
                    return 'delivered';
                  } catch (error) {
                    return 'listener-error:' + String(error);
                  }
                })();
                """,
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);

        // Rechecked after the await, so a state from a replaced page is not logged against the
        // current one.
        cancellationToken.ThrowIfCancellationRequested();

        lock (syncRoot)
        {
            if (!ReferenceEquals(browser, currentBrowser) || !pageReady)
            {
                return;
            }
        }

        // A failed evaluation becomes "evaluate-failed". A successful one with a null result
        // becomes "no-result".
        var deliveryState = response.Success
            ? response.Result?.ToString() ?? "no-result"
            : "evaluate-failed";
        LogAudioDeliveryState(deliveryState);
    }

    /// <summary>
    /// Logs only when the delivery state changes. All "listener-error:" messages collapse into one
    /// state, so different error texts do not log again on every frame. A warning shows at most the
    /// first 160 characters of the raw state.
    /// </summary>
    private void LogAudioDeliveryState(string state)
    {
        var normalizedState = state.StartsWith("listener-error:", StringComparison.Ordinal)
            ? "listener-error"
            : state;
        if (string.Equals(lastAudioDeliveryState, normalizedState, StringComparison.Ordinal))
        {
            return;
        }

        lastAudioDeliveryState = normalizedState;
        if (string.Equals(normalizedState, "delivered", StringComparison.Ordinal))
        {
            FenvalixLogger.Info("Web wallpaper audio spectrum delivered to page listener.");
            return;
        }

        var displayState = state.Length > 160 ? state[..160] : state;
        FenvalixLogger.Warn($"Web wallpaper audio spectrum not delivered. State={displayState}.");
    }

    /// <summary>
    /// Reads each field from its dotted key first, then its fallback key. It sends each of five
    /// page updates only when that field's signature differs from the last one sent to this page. A
    /// signature is stored before its script runs, so each change is attempted once whatever the
    /// script's result.
    /// </summary>
    private async Task ApplyMediaIntegrationAsync(
        ChromiumWebBrowser currentBrowser,
        RuntimeDataSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var title = GetString(snapshot, "media.title", "SongName");
        var artist = GetString(snapshot, "media.artist", "Artist");
        var album = GetString(snapshot, "media.album", "Album");
        var albumArtPath = GetString(snapshot, "media.albumArtPath", "SongIcon");
        // A missing playing flag counts as false. With media present, that gives the paused state.
        var isPlaying = GetBoolean(snapshot, "media.isPlaying", "IsSongPlay");
        var position = GetSeconds(snapshot, "media.position", "MusicTimeCunt");
        var duration = GetSeconds(snapshot, "media.duration", "MusicTime");

        // Media counts as present if any text field is non-blank or the duration is positive. A
        // snapshot with only a position does not count.
        var hasMedia = !string.IsNullOrWhiteSpace(title) ||
                       !string.IsNullOrWhiteSpace(artist) ||
                       !string.IsNullOrWhiteSpace(album) ||
                       !string.IsNullOrWhiteSpace(albumArtPath) ||
                       duration > 0;
        // Logged once per page load, reporting only whether each field has a value, not the values
        // themselves.
        if (!runtimeBridgeDiagnosticLogged)
        {
            runtimeBridgeDiagnosticLogged = true;
            FenvalixLogger.Info(
                $"Web wallpaper runtime input. HasMedia={hasMedia}, " +
                $"HasTitle={!string.IsNullOrWhiteSpace(title)}, " +
                $"HasArtist={!string.IsNullOrWhiteSpace(artist)}, " +
                $"HasAlbumArt={!string.IsNullOrWhiteSpace(albumArtPath)}, " +
                $"Duration={duration:F1}");
        }

        var mediaStatusSignature = hasMedia ? "enabled" : "disabled";
        if (!string.Equals(lastMediaStatusSignature, mediaStatusSignature, StringComparison.Ordinal))
        {
            lastMediaStatusSignature = mediaStatusSignature;
            var enabledJson = JsonSerializer.Serialize(hasMedia);
            await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const enabled = {{enabledJson}};
                  const listener = window.__fenvalixMediaStatusListener;
                  if (typeof listener === 'function') {
                    try {
                      listener({ enabled });
                    } catch {}
                  }
                })();
                """,
                cancellationToken).ConfigureAwait(false);
        }

        // The unit separator keeps field boundaries distinct. For example, title "A" with artist
        // "BC" and title "AB" with artist "C" give different signatures.
        var propertiesSignature = $"{title}\u001F{artist}\u001F{album}\u001Fmusic";
        if (!string.Equals(lastMediaPropertiesSignature, propertiesSignature, StringComparison.Ordinal))
        {
            lastMediaPropertiesSignature = propertiesSignature;
            var propertiesJson = JsonSerializer.Serialize(new
            {
                title = title ?? string.Empty,
                artist = artist ?? string.Empty,
                subtitle = string.Empty,
                album = album ?? string.Empty,
                tooltip = artist ?? string.Empty,
                albumArtist = string.Empty,
                contentType = "music"
            });

            await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const media = {{propertiesJson}};
                  const listener = window.__fenvalixMediaPropertiesListener;
                  if (typeof listener === 'function') {
                    try {
                      listener(media);
                    } catch {}
                  }
                })();
                """,
                cancellationToken).ConfigureAwait(false);
        }

        // No media gives stopped (2). Otherwise playing gives 0 and not playing gives 1.
        var playbackState = !hasMedia
            ? WallpaperPlaybackStopped
            : isPlaying
                ? WallpaperPlaybackPlaying
                : WallpaperPlaybackPaused;
        var playbackSignature = playbackState.ToString(CultureInfo.InvariantCulture);
        if (!string.Equals(lastMediaPlaybackSignature, playbackSignature, StringComparison.Ordinal))
        {
            lastMediaPlaybackSignature = playbackSignature;
            var playbackStateJson = JsonSerializer.Serialize(playbackState);
            await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const state = {{playbackStateJson}};
                  window.__fenvalixPlaybackStatus = state;
                  const listener = window.__fenvalixMediaPlaybackListener;
                  if (typeof listener === 'function') {
                    try {
                      listener({ state });
                    } catch {}
                  }
                })();
                """,
                cancellationToken).ConfigureAwait(false);
        }

        // Formatted to three decimals with invariant culture. A position that changes between
        // snapshots therefore triggers a timeline push each time.
        var timelineSignature = string.Create(CultureInfo.InvariantCulture, $"{position:F3}\u001F{duration:F3}");
        if (!string.Equals(lastMediaTimelineSignature, timelineSignature, StringComparison.Ordinal))
        {
            lastMediaTimelineSignature = timelineSignature;
            var positionJson = JsonSerializer.Serialize(position);
            var durationJson = JsonSerializer.Serialize(duration);
            await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const position = {{positionJson}};
                  const duration = {{durationJson}};
                  const listener = window.__fenvalixMediaTimelineListener;
                  if (typeof listener === 'function') {
                    try {
                      listener({ position, duration });
                    } catch {}
                  }
                })();
                """,
                cancellationToken).ConfigureAwait(false);
        }

        // The signature is built from path, size and write time. The image is decoded only when
        // the file changes, and a file rewritten at the same path is sent again. A missing file
        // gives an empty signature, which differs from null after a page load, so the empty
        // payload is sent once.
        var thumbnailSignature = BuildThumbnailSignature(albumArtPath);
        if (!string.Equals(lastMediaThumbnailSignature, thumbnailSignature, StringComparison.Ordinal))
        {
            lastMediaThumbnailSignature = thumbnailSignature;
            var thumbnailPayload = BuildThumbnailPayload(albumArtPath);
            var thumbnailJson = JsonSerializer.Serialize(thumbnailPayload, WebPayloadJsonOptions);
            await ExecuteScriptSafeAsync(
                currentBrowser,
                $$"""
                (() => {
                  const thumbnail = {{thumbnailJson}};
                  const listener = window.__fenvalixMediaThumbnailListener;
                  if (typeof listener === 'function') {
                    try {
                      listener(thumbnail);
                    } catch {}
                  }
                })();
                """,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false without running the script if the browser was replaced, the page is not ready
    /// (unless requirePageReady is false) or the main frame cannot run scripts. Otherwise it
    /// returns the evaluation's success flag, using a 5-second timeout. Exceptions from the
    /// evaluation call propagate to the caller.
    /// </summary>
    private async Task<bool> ExecuteScriptSafeAsync(
        ChromiumWebBrowser currentBrowser,
        string script,
        CancellationToken cancellationToken,
        bool requirePageReady = true)
    {
        cancellationToken.ThrowIfCancellationRequested();

        lock (syncRoot)
        {
            if (!ReferenceEquals(browser, currentBrowser))
            {
                return false;
            }

            if (requirePageReady && !pageReady)
            {
                return false;
            }
        }

        if (!currentBrowser.CanExecuteJavascriptInMainFrame)
        {
            return false;
        }

        var response = await currentBrowser.EvaluateScriptAsync(script, TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        return response.Success;
    }

    /// <summary>
    /// Logs the page URL, body length and the type of each listener global, to show whether the
    /// page registered its callbacks. Any failure is logged and swallowed so page initialization
    /// continues.
    /// </summary>
    private async Task LogPageBridgeStateAsync(ChromiumWebBrowser currentBrowser, CancellationToken cancellationToken)
    {
        try
        {
            var response = await currentBrowser.EvaluateScriptAsync(
                """
                (() => JSON.stringify({
                  url: location.href,
                  bodyLength: document.body?.innerHTML?.length ?? 0,
                  audioListener: typeof window.__fenvalixAudioListener,
                  propertiesListener: typeof window.__fenvalixMediaPropertiesListener,
                  thumbnailListener: typeof window.__fenvalixMediaThumbnailListener,
                  timelineListener: typeof window.__fenvalixMediaTimelineListener
                }))()
                """,
                TimeSpan.FromSeconds(5)).ConfigureAwait(false);

            FenvalixLogger.Info($"Web wallpaper page bridge state. Success={response.Success}, Result={response.Result ?? "<null>"}");
        }
        catch (Exception exception)
        {
            FenvalixLogger.Warn($"Web wallpaper page bridge state failed: {exception.Message}");
        }
    }

    /// <summary>
    /// Increments the count first, so UpdateAverage sees the new sample's index.
    /// </summary>
    private void UpdateStatistics(TimeSpan processElapsed, TimeSpan dispatchElapsed)
    {
        lock (statisticsSyncRoot)
        {
            statisticsFrameCount++;
            averageProcessMilliseconds = UpdateAverage(averageProcessMilliseconds, statisticsFrameCount, processElapsed.TotalMilliseconds);
            averageDispatchMilliseconds = UpdateAverage(averageDispatchMilliseconds, statisticsFrameCount, dispatchElapsed.TotalMilliseconds);
        }
    }

    private string ResolveStartUrl()
    {
        // A local server is used only when the entry file exists and the project root is a
        // directory. The existing server is reused if one is still attached. The server also
        // receives the bootstrap script.
        if (!string.IsNullOrWhiteSpace(Options.EntryFilePath) &&
            File.Exists(Options.EntryFilePath) &&
            Directory.Exists(Options.ProjectRootPath))
        {
            localWebServer ??= new LocalWebWallpaperServer(
                Options.ProjectRootPath,
                Options.EntryFilePath,
                BuildWallpaperCompatibilityBootstrapScript());
            return localWebServer.BuildUrl(Options.EntryFilePath, Options.EntryRequestPath);
        }

        // An explicit start URL is the second choice.
        if (!string.IsNullOrWhiteSpace(Options.StartUrl))
        {
            return Options.StartUrl;
        }

        // As a last resort, the entry path is turned into an absolute URI even though the file
        // check above failed.
        if (!string.IsNullOrWhiteSpace(Options.EntryFilePath))
        {
            return new Uri(Options.EntryFilePath).AbsoluteUri;
        }

        throw new InvalidOperationException("Web wallpaper does not have a usable start url.");
    }

    /// <summary>
    /// Asks CEF to repaint the view. Failures are ignored because the repaint loop retries.
    /// </summary>
    private static void TryRequestRepaint(ChromiumWebBrowser currentBrowser)
    {
        try
        {
            currentBrowser.GetBrowserHost()?.Invalidate(PaintElementType.View);
        }
        catch
        {
            // Ignore repaint retry failures.
        }
    }

    private static bool TryGetSpectrum(RuntimeDataSnapshot snapshot, out double[] spectrum)
    {
        // Only the first key found is examined. If "audio.spectrum" exists with an unsupported
        // type, "audioSpectrum" is not tried and the result is no data.
        if (snapshot.Values.TryGetValue("audio.spectrum", out var raw) ||
            snapshot.Values.TryGetValue("audioSpectrum", out raw))
        {
            switch (raw)
            {
                case double[] array:
                    spectrum = NormalizeSpectrum(array);
                    return true;
                case float[] floatArray:
                    spectrum = NormalizeSpectrum(Array.ConvertAll(floatArray, static item => (double)item));
                    return true;
                case IReadOnlyList<double> list:
                    spectrum = NormalizeSpectrum(list.ToArray());
                    return true;
                case IReadOnlyList<float> floatList:
                    spectrum = NormalizeSpectrum(floatList.Select(static item => (double)item).ToArray());
                    return true;
            }
        }

        // Any other value type counts as no data, the same as a missing key.
        spectrum = Array.Empty<double>();
        return false;
    }

    /// <summary>
    /// Always returns a new 128-element array with values clamped to [0, 1]. Other input lengths
    /// are resampled by nearest index. For 64 inputs, target 1 maps to round(63/127) = 0, target 2
    /// to round(126/127) = 1, and target 127 to 63. An empty input gives all zeros.
    /// </summary>
    private static double[] NormalizeSpectrum(IReadOnlyList<double> source)
    {
        const int targetBucketCount = 128;

        if (source.Count == targetBucketCount)
        {
            var copy = new double[targetBucketCount];
            for (var index = 0; index < copy.Length; index++)
            {
                copy[index] = Math.Clamp(source[index], 0, 1);
            }

            return copy;
        }

        var resampled = new double[targetBucketCount];
        if (source.Count == 0)
        {
            return resampled;
        }

        for (var targetIndex = 0; targetIndex < resampled.Length; targetIndex++)
        {
            // The divisor is 127 for 128 targets. This maps the first and last targets exactly
            // onto the first and last source elements, and a one-element source fills every
            // bucket.
            var sourceIndex = (int)Math.Round(targetIndex * (source.Count - 1d) / Math.Max(1d, resampled.Length - 1d));
            resampled[targetIndex] = Math.Clamp(source[sourceIndex], 0, 1);
        }

        return resampled;
    }

    /// <summary>
    /// Tries keys in order and skips missing, null or blank values. A non-string value is converted
    /// with invariant culture, so 42 becomes "42". Returns null when no key yields text.
    /// </summary>
    private static string? GetString(RuntimeDataSnapshot snapshot, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!snapshot.Values.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            if (value is string stringValue && !string.IsNullOrWhiteSpace(stringValue))
            {
                return stringValue;
            }

            var converted = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(converted))
            {
                return converted;
            }
        }

        return null;
    }

    /// <summary>
    /// Tries keys in order. Accepts bool, "true"/"False" text, integer text such as "0" or "1", and
    /// integer types, where nonzero means true. Other values, such as a double or "yes", fall
    /// through to the next key. The default is false.
    /// </summary>
    private static bool GetBoolean(RuntimeDataSnapshot snapshot, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!snapshot.Values.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            switch (value)
            {
                case bool booleanValue:
                    return booleanValue;
                case string stringValue when bool.TryParse(stringValue, out var parsedBoolean):
                    return parsedBoolean;
                case string intLike when int.TryParse(intLike, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedInt):
                    return parsedInt != 0;
                case sbyte or byte or short or ushort or int or uint or long or ulong:
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture) != 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Tries keys in order and clamps results to at least zero. TimeSpan gives its total seconds.
    /// Strings are parsed with invariant culture, so "12.5" gives 12.5. Types not listed, such as
    /// short, fall through to the next key. The default is 0.
    /// </summary>
    private static double GetSeconds(RuntimeDataSnapshot snapshot, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (!snapshot.Values.TryGetValue(key, out var value) || value is null)
            {
                continue;
            }

            switch (value)
            {
                case TimeSpan timeSpan:
                    return Math.Max(0, timeSpan.TotalSeconds);
                case double doubleValue:
                    return Math.Max(0, doubleValue);
                case float floatValue:
                    return Math.Max(0, floatValue);
                case decimal decimalValue:
                    return Math.Max(0, (double)decimalValue);
                case int intValue:
                    return Math.Max(0, intValue);
                case long longValue:
                    return Math.Max(0, longValue);
                case string stringValue when double.TryParse(stringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed):
                    return Math.Max(0, parsed);
            }
        }

        return 0;
    }

    private static string BuildThumbnailSignature(string? albumArtPath)
    {
        if (string.IsNullOrWhiteSpace(albumArtPath) || !File.Exists(albumArtPath))
        {
            return string.Empty;
        }

        var fileInfo = new FileInfo(albumArtPath);
        return string.Create(CultureInfo.InvariantCulture, $"{fileInfo.FullName}\u001F{fileInfo.Length}\u001F{fileInfo.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>
    /// Decodes the art, shrinks it to at most 256 pixels on its longest side, and returns it as a
    /// PNG data URI with colours taken from the shrunken copy. Primary is the whole-image average,
    /// secondary the top-left quadrant, tertiary the bottom-right quadrant. Text and high-contrast
    /// colours are both black or white, chosen from the primary colour.
    /// </summary>
    private static WebWallpaperThumbnailPayload BuildThumbnailPayload(string? albumArtPath)
    {
        if (string.IsNullOrWhiteSpace(albumArtPath) || !File.Exists(albumArtPath))
        {
            return EmptyThumbnailPayload;
        }

        // Decode returns null for unreadable image data, which the next check turns into the empty
        // payload.
        using var bitmap = SkiaSharp.SKBitmap.Decode(albumArtPath);
        if (bitmap is null || bitmap.Width <= 0 || bitmap.Height <= 0)
        {
            return EmptyThumbnailPayload;
        }

        using var resizedBitmap = ResizeForThumbnail(bitmap);
        using var image = SkiaSharp.SKImage.FromBitmap(resizedBitmap);
        using var data = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, quality: 100);
        var base64 = Convert.ToBase64String(data.ToArray());
        // Colours are written without alpha because ToHex keeps only red, green and blue.
        var primary = ComputeAverageColor(resizedBitmap, 0, 0, resizedBitmap.Width, resizedBitmap.Height);
        var secondary = ComputeAverageColor(
            resizedBitmap,
            0,
            0,
            Math.Max(1, resizedBitmap.Width / 2),
            Math.Max(1, resizedBitmap.Height / 2));
        var tertiary = ComputeAverageColor(
            resizedBitmap,
            Math.Max(0, resizedBitmap.Width / 2),
            Math.Max(0, resizedBitmap.Height / 2),
            Math.Max(1, resizedBitmap.Width - (resizedBitmap.Width / 2)),
            Math.Max(1, resizedBitmap.Height - (resizedBitmap.Height / 2)));
        var high = GetHighContrastColor(primary);

        return new WebWallpaperThumbnailPayload(
            $"data:image/png;base64,{base64}",
            ToHex(primary),
            ToHex(secondary),
            ToHex(tertiary),
            ToHex(high),
            ToHex(high));
    }

    /// <summary>
    /// Keeps the aspect ratio. For example, 1000×500 gives a scale of 0.256 and a 256×128 result.
    /// Images already within the limit are copied, so the caller can dispose the result separately
    /// from the source.
    /// </summary>
    private static SkiaSharp.SKBitmap ResizeForThumbnail(SkiaSharp.SKBitmap sourceBitmap)
    {
        const int maxDimension = 256;

        var maxSide = Math.Max(sourceBitmap.Width, sourceBitmap.Height);
        if (maxSide <= maxDimension)
        {
            return sourceBitmap.Copy();
        }

        var scale = maxDimension / (float)maxSide;
        var width = Math.Max(1, (int)Math.Round(sourceBitmap.Width * scale));
        var height = Math.Max(1, (int)Math.Round(sourceBitmap.Height * scale));
        var resizedBitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, sourceBitmap.ColorType, sourceBitmap.AlphaType));
        using var canvas = new SkiaSharp.SKCanvas(resizedBitmap);
        using var paint = new SkiaSharp.SKPaint
        {
            FilterQuality = SkiaSharp.SKFilterQuality.High,
            IsAntialias = false
        };
        // The canvas is cleared to transparent before drawing, so pixels the draw does not cover
        // stay empty.
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        canvas.DrawBitmap(
            sourceBitmap,
            new SkiaSharp.SKRect(0, 0, sourceBitmap.Width, sourceBitmap.Height),
            new SkiaSharp.SKRect(0, 0, width, height),
            paint);
        canvas.Flush();
        return resizedBitmap;
    }

    /// <summary>
    /// Averages every second pixel in both directions inside the rectangle clipped to the bitmap,
    /// so about a quarter of the pixels are sampled; a full 256×256 image gives 16384 samples.
    /// Channel averages are truncated by integer division. An empty region returns black.
    /// </summary>
    private static SkiaSharp.SKColor ComputeAverageColor(
        SkiaSharp.SKBitmap bitmap,
        int x,
        int y,
        int width,
        int height)
    {
        var maxX = Math.Min(bitmap.Width, x + width);
        var maxY = Math.Min(bitmap.Height, y + height);

        long alpha = 0, red = 0, green = 0, blue = 0, count = 0;
        for (var row = Math.Max(0, y); row < maxY; row += 2)
        {
            for (var column = Math.Max(0, x); column < maxX; column += 2)
            {
                var pixel = bitmap.GetPixel(column, row);
                alpha += pixel.Alpha;
                red += pixel.Red;
                green += pixel.Green;
                blue += pixel.Blue;
                count++;
            }
        }

        if (count == 0)
        {
            return SkiaSharp.SKColors.Black;
        }

        return new SkiaSharp.SKColor(
            (byte)(red / count),
            (byte)(green / count),
            (byte)(blue / count),
            (byte)(alpha / count));
    }

    /// <summary>
    /// Weighted brightness in [0, 1]. For example, (200, 200, 200) gives about 0.78, so the text is
    /// black, while (128, 128, 128) gives about 0.50, so it is white.
    /// </summary>
    private static SkiaSharp.SKColor GetHighContrastColor(SkiaSharp.SKColor color)
    {
        var brightness = ((0.299 * color.Red) + (0.587 * color.Green) + (0.114 * color.Blue)) / 255.0;
        return brightness >= 0.6 ? SkiaSharp.SKColors.Black : SkiaSharp.SKColors.White;
    }

    /// <summary>
    /// Produces uppercase "#RRGGBB" and drops alpha.
    /// </summary>
    private static string ToHex(SkiaSharp.SKColor color)
    {
        return string.Create(CultureInfo.InvariantCulture, $"#{color.Red:X2}{color.Green:X2}{color.Blue:X2}");
    }

    /// <summary>
    /// Serialized with WebPayloadJsonOptions, so the page receives camelCase keys: thumbnail,
    /// primaryColor and so on.
    /// </summary>
    private sealed record WebWallpaperThumbnailPayload(
        string Thumbnail,
        string PrimaryColor,
        string SecondaryColor,
        string TertiaryColor,
        string TextColor,
        string HighContrastColor);

    /// <summary>
    /// Page-side API that the runtime pushes depend on. Every definition uses ??=, so anything the
    /// page already defined is kept. The register functions store the page's callbacks in the
    /// __fenvalix globals that the pushes in this class call. The playback constants match the C#
    /// codes 0, 1 and 2. The same script goes to the render process handler and to the local
    /// server.
    /// </summary>
    private static string BuildWallpaperCompatibilityBootstrapScript()
    {
        return """
        (() => {
          window.__fenvalixAudioListener ??= null;
          window.__fenvalixMediaStatusListener ??= null;
          window.__fenvalixMediaThumbnailListener ??= null;
          window.__fenvalixMediaPropertiesListener ??= null;
          window.__fenvalixMediaPlaybackListener ??= null;
          window.__fenvalixMediaTimelineListener ??= null;
          window.__fenvalixPlaybackStatus ??= 0;
          window.__fenvalixPaused ??= false;

          window.wallpaperMediaIntegration ??= {};
          window.wallpaperMediaIntegration.PLAYBACK_PLAYING ??= 0;
          window.wallpaperMediaIntegration.PLAYBACK_PAUSED ??= 1;
          window.wallpaperMediaIntegration.PLAYBACK_STOPPED ??= 2;
          window.wallpaperMediaIntegration.playback ??= {
            PLAYING: window.wallpaperMediaIntegration.PLAYBACK_PLAYING,
            PAUSED: window.wallpaperMediaIntegration.PLAYBACK_PAUSED,
            STOPPED: window.wallpaperMediaIntegration.PLAYBACK_STOPPED
          };

          window.wallpaperPropertyListener ??= {
            applyUserProperties: () => {},
            setPaused: (paused) => {
              window.__fenvalixPaused = !!paused;
            }
          };

          window.wallpaperRegisterAudioListener ??= (listener) => {
            window.__fenvalixAudioListener = listener;
          };

          window.wallpaperUnregisterAudioListener ??= () => {
            window.__fenvalixAudioListener = null;
          };

          window.wallpaperRegisterMediaStatusListener ??= (listener) => {
            window.__fenvalixMediaStatusListener = listener;
          };

          window.wallpaperUnregisterMediaStatusListener ??= () => {
            window.__fenvalixMediaStatusListener = null;
          };

          window.wallpaperRegisterMediaThumbnailListener ??= (listener) => {
            window.__fenvalixMediaThumbnailListener = listener;
          };

          window.wallpaperUnregisterMediaThumbnailListener ??= () => {
            window.__fenvalixMediaThumbnailListener = null;
          };

          window.wallpaperRegisterMediaPropertiesListener ??= (listener) => {
            window.__fenvalixMediaPropertiesListener = listener;
          };

          window.wallpaperUnregisterMediaPropertiesListener ??= () => {
            window.__fenvalixMediaPropertiesListener = null;
          };

          window.wallpaperRegisterMediaPlaybackListener ??= (listener) => {
            window.__fenvalixMediaPlaybackListener = listener;
          };

          window.wallpaperUnregisterMediaPlaybackListener ??= () => {
            window.__fenvalixMediaPlaybackListener = null;
          };

          window.wallpaperRegisterMediaTimelineListener ??= (listener) => {
            window.__fenvalixMediaTimelineListener = listener;
          };

          window.wallpaperUnregisterMediaTimelineListener ??= () => {
            window.__fenvalixMediaTimelineListener = null;
          };

          window.wallpaperRegisterPlaybackListener ??= window.wallpaperRegisterMediaPlaybackListener;
          window.wallpaperUnregisterPlaybackListener ??= window.wallpaperUnregisterMediaPlaybackListener;
          window.wallpaperSetPlaybackStatus ??= (state) => {
            window.__fenvalixPlaybackStatus = state;
            if (typeof window.__fenvalixMediaPlaybackListener === 'function') {
              try {
                window.__fenvalixMediaPlaybackListener({ state });
              } catch {}
            }
          };
        })();
        """;
    }

    /// <summary>
    /// Only console messages at Warning level or above are logged. Logging failures are swallowed
    /// so they do not escape into the CEF event.
    /// </summary>
    private void OnPageConsole(object? sender, ConsoleMessageEventArgs e)
    {
        if (e.Level < LogSeverity.Warning)
        {
            return;
        }

        try
        {
            FenvalixLogger.Warn($"Web wallpaper console | Level={e.Level}, Source={e.Source}, Line={e.Line}, Message={e.Message}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Errors from subframes are ignored. A load error with no frame is treated as a main-frame
    /// error.
    /// </summary>
    private void OnPageLoadError(object? sender, LoadErrorEventArgs e)
    {
        if (e.Frame is not null && !e.Frame.IsMain)
        {
            return;
        }

        try
        {
            FenvalixLogger.Warn($"Web wallpaper page error | Code={e.ErrorCode}, Text={e.ErrorText}, Url={e.FailedUrl}");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Detaches the five handlers first so no events reach this session during teardown. An
    /// initialized browser is force-closed on the CEF UI thread, with a wait of up to about a
    /// second for it to dispose. Errors along the way are logged. Whatever happens, Dispose is
    /// called if the browser still is not disposed.
    /// </summary>
    private async Task CleanupBrowserAsync(ChromiumWebBrowser browserToDispose)
    {
        browserToDispose.Paint -= OnBrowserPaint;
        browserToDispose.FrameLoadStart -= OnBrowserFrameLoadStart;
        browserToDispose.FrameLoadEnd -= OnBrowserFrameLoadEnd;
        browserToDispose.ConsoleMessage -= OnPageConsole;
        browserToDispose.LoadError -= OnPageLoadError;

        try
        {
            if (!browserToDispose.IsDisposed && browserToDispose.IsBrowserInitialized)
            {
                await CloseBrowserOnCefUiThreadAsync(browserToDispose).ConfigureAwait(false);
                await WaitForBrowserDisposeAsync(browserToDispose).ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            FenvalixLogger.Warn($"CEF web wallpaper browser close wait failed: {exception.Message}");
        }

        if (!browserToDispose.IsDisposed)
        {
            browserToDispose.Dispose();
        }
    }

    private static Task CloseBrowserOnCefUiThreadAsync(ChromiumWebBrowser browserToDispose)
    {
        // Continuations run asynchronously, so the awaiting cleanup code does not resume on the
        // CEF UI thread.
        var completionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        // The close is posted to the CEF UI thread, and the task completes or faults when that
        // action runs.
        Cef.PostAction(CefThreadIds.TID_UI, () =>
        {
            try
            {
                browserToDispose.GetBrowserHost()?.CloseBrowser(forceClose: true);
                completionSource.TrySetResult();
            }
            catch (Exception exception)
            {
                completionSource.TrySetException(exception);
            }
        });

        return completionSource.Task;
    }

    private static async Task WaitForBrowserDisposeAsync(ChromiumWebBrowser browserToDispose)
    {
        // Checks up to 20 times, 50 ms apart, about 1 second. It returns silently if the browser
        // is still not disposed, leaving the final Dispose to the caller.
        for (var attempt = 0; attempt < 20; attempt++)
        {
            if (browserToDispose.IsDisposed)
            {
                return;
            }

            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Waits out the rest of the 300 ms interval after the last browser dispose. For example, a
    /// dispose 120 ms ago means a 180 ms wait. The caller's token cancels the wait.
    /// </summary>
    private static async Task DelayAfterRecentDisposeAsync(CancellationToken cancellationToken)
    {
        var previousDisposeTimestamp = Interlocked.Read(ref lastBrowserDisposeTimestamp);
        if (previousDisposeTimestamp <= 0)
        {
            return;
        }

        var elapsed = Stopwatch.GetElapsedTime(previousDisposeTimestamp);
        var minimumIntervalAfterDispose = TimeSpan.FromMilliseconds(300);
        if (elapsed >= minimumIntervalAfterDispose)
        {
            return;
        }

        await Task.Delay(minimumIntervalAfterDispose - elapsed, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Incremental mean that needs no stored sum. With an average of 2.0 over 3 samples and a
    /// fourth sample of 6.0, it returns 2.0 + (6.0 − 2.0) / 4 = 3.0, the same as (2 + 2 + 2 + 6) /
    /// 4. The first sample becomes the average directly.
    /// </summary>
    private static double UpdateAverage(double currentAverage, long sampleCount, double value)
    {
        if (sampleCount <= 1)
        {
            return value;
        }

        return currentAverage + ((value - currentAverage) / sampleCount);
    }
}
