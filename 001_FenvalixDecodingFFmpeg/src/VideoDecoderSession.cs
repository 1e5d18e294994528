/*
 * Decodes one video source with FFmpeg into fixed-size BGRA buffers and hands them to subscribers
 * at a steady target frame rate. Start runs RunLoopAsync on a long-running task. It pulls frames
 * from NativeDecodePipeline into pooled FrameBufferSlot buffers, keeps a current and a next slot,
 * and on each output tick promotes, repeats or skips source frames by presentation time. The
 * NativeDecodePipeline does the demuxing, decoding, filtering and row copy. Chosen slots pass
 * through a bounded channel to a second loop that raises FrameDecoded, and slots are reference
 * counted between the two loops until both release them back to the pool.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using FFmpeg.AutoGen;

namespace Fenvalix.Decoding.FFmpeg;

public sealed class VideoDecoderSession : IAsyncDisposable, IDisposable
{
    private readonly TimeSpan _targetFrameDuration;
    private readonly TimeSpan _promotionTolerance;
    /// <summary>
    /// _syncRoot guards _worker and _cts, which Start, StopAsync and the end of RunLoopAsync all
    /// change; _statistics is locked on itself instead.
    /// </summary>
    private readonly object _syncRoot = new();
    private readonly VideoDecoderStatistics _statistics = new();

    /// <summary>
    /// Created fresh for each run, then disposed and cleared when the run ends, so a stopped
    /// session can be started again.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _worker;
    private bool _disposed;

    public VideoDecoderSession(FFmpegDecoderOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
        Name = string.IsNullOrWhiteSpace(options.SessionName)
            ? BuildSessionName(options.Source)
            : options.SessionName;
        // One output tick lasts 1 / TargetFrameRate seconds, so 25 fps gives 40 ms.
        _targetFrameDuration = TimeSpan.FromSeconds(1d / options.TargetFrameRate);
        // Half a tick (20 ms at 25 fps): a source frame due up to this far after an output tick is
        // already shown on that tick.
        _promotionTolerance = TimeSpan.FromTicks(_targetFrameDuration.Ticks / 2);
    }

    public string Name { get; }

    public FFmpegDecoderOptions Options { get; }

    /// <summary>
    /// True only while a worker exists and has not finished; the run clears _worker itself as it
    /// ends.
    /// </summary>
    public bool IsRunning
    {
        get
        {
            lock (_syncRoot)
            {
                return _worker is { IsCompleted: false };
            }
        }
    }

    /// <summary>
    /// Returns the current run's task, or a completed task when no run is active. A run that ends
    /// on an error rethrows it through this task, but only for callers who took the task before the
    /// run cleared _worker.
    /// </summary>
    public Task Completion
    {
        get
        {
            lock (_syncRoot)
            {
                return _worker ?? Task.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Raised on the delivery loop. The frame's pixel pointer is pinned only for the call and the
    /// buffer goes back to the pool right after, so a handler must copy what it keeps. A handler
    /// that throws ends the session.
    /// </summary>
    public event VideoFrameDecodedHandler? FrameDecoded;
    /// <summary>
    /// Raised on the worker when a run ends with an error other than cancellation, before Stopped.
    /// </summary>
    public event VideoDecoderFaultHandler? Faulted;
    /// <summary>
    /// Raised at the end of every run, whether it was canceled, finished or failed.
    /// </summary>
    public event VideoDecoderStoppedHandler? Stopped;
    /// <summary>
    /// Raised from the timing loop about once per second with a snapshot from GetStatistics.
    /// </summary>
    public event VideoDecoderStatisticsHandler? StatisticsUpdated;

    /// <summary>
    /// Returns a copy taken under the same lock every update uses, so the counters in one snapshot
    /// agree with one another.
    /// </summary>
    public VideoDecoderStatistics GetStatistics()
    {
        lock (_statistics)
        {
            return _statistics.Clone();
        }
    }

    /// <summary>
    /// Does nothing while a run is in progress. Otherwise it swaps in a new token source and starts
    /// RunLoopAsync on a dedicated LongRunning thread, because the loop blocks in WaitUntil, the
    /// slot pool and native calls. Unwrap turns the Task&lt;Task&gt; from the async delegate into a
    /// task that ends when the loop does, and the static lambda passes the session as state.
    /// </summary>
    public void Start()
    {
        ThrowIfDisposed();
        lock (_syncRoot)
        {
            if (_worker is { IsCompleted: false })
            {
                return;
            }

            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _worker = Task.Factory
                .StartNew(
                    static state => ((VideoDecoderSession)state!).RunLoopAsync(),
                    this,
                    _cts.Token,
                    TaskCreationOptions.LongRunning,
                    TaskScheduler.Default)
                .Unwrap();
        }
    }

    /// <summary>
    /// Cancels the run and waits for it to end, returning at once when no run exists.
    /// OperationCanceledException is swallowed so a plain stop ends quietly, while a source or
    /// handler error that ended the run propagates to the caller.
    /// </summary>
    public async ValueTask StopAsync()
    {
        Task? worker;
        lock (_syncRoot)
        {
            if (_worker is null)
            {
                return;
            }

            _cts?.Cancel();
            worker = _worker;
        }

        try
        {
            await worker.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Blocks on StopAsync while a run is still going, so a failed run's error can surface from
    /// here. Later calls return at once, and Start then throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        var worker = _worker;
        if (worker is not null && !worker.IsCompleted)
        {
            StopAsync().AsTask().GetAwaiter().GetResult();
        }

        _cts?.Dispose();
        _cts = null;
    }

    /// <summary>
    /// Has no async path of its own: it runs the blocking Dispose and returns a completed task.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Worker body. It sets up the pool, the delivery channel, the delivery loop and the native
    /// pipeline, then paces output ticks until the source ends, the token is canceled or delivery
    /// fails. Every exit completes the channel and waits for the delivery loop before the session
    /// state is cleared.
    /// </summary>
    private async Task RunLoopAsync()
    {
        Exception? terminalError = null;
        Channel<DeliveryFrameItem>? deliveryChannel = null;
        Task? deliveryTask = null;
        try
        {
            // Runs before any ffmpeg call below.
            FFmpegRuntime.Initialize(Options.FFmpegRootPath);
            var slotPool = new FrameSlotPool(Options);
            // Holds at most MaxQueuedFrames frames waiting for the handler; the writer never waits
            // on it, because EnqueueForDelivery only uses TryWrite and makes room itself.
            deliveryChannel = Channel.CreateBounded<DeliveryFrameItem>(new BoundedChannelOptions(Options.MaxQueuedFrames)
            {
                SingleReader = true,
                SingleWriter = true,
                FullMode = BoundedChannelFullMode.Wait
            });
            // The delivery loop starts before the pipeline opens, so every later exit path must
            // complete the channel to let it finish.
            deliveryTask = RunDeliveryLoopAsync(deliveryChannel.Reader, slotPool, _cts!.Token);

            using var pipeline = new NativeDecodePipeline(this, Options);
            // A source with no frames yields null here, and the run ends with no output and no
            // error.
            var currentSlot = RentAndDecode(slotPool, pipeline, _cts.Token);
            if (currentSlot is null)
            {
                deliveryChannel.Writer.TryComplete();
                await deliveryTask.ConfigureAwait(false);
                return;
            }

            // Current and next are held together, so the pool needs at least two slots; with one,
            // this Rent waits until cancellation.
            var nextSlot = RentAndDecode(slotPool, pipeline, _cts.Token);
            var hasNext = nextSlot is not null;
            long outputIndex = 0;
            // Output time is measured from this moment, while source timestamps are relative to
            // the first frame.
            var timelineStart = Stopwatch.GetTimestamp();
            var nextReportTimestamp = timelineStart + Stopwatch.Frequency;
            var emittedLastOutput = false;

            try
            {
                // A faulted delivery loop (a throwing frame handler) ends the session here, so the
                // fault is raised at once instead of after the source ends, or never when looping.
                while (!_cts.Token.IsCancellationRequested && !deliveryTask.IsFaulted)
                {
                    // Tick n is due n / TargetFrameRate seconds after the start, computed from the
                    // index each time so rounding never accumulates. At 30 fps with a 10 MHz
                    // Stopwatch, tick 3 is due 1,000,000 ticks (100 ms) in.
                    var dueAt = timelineStart + (long)Math.Round((double)(outputIndex * Stopwatch.Frequency) / Options.TargetFrameRate);
                    WaitUntil(dueAt, _cts.Token);
                    var outputTimestamp = TimeSpan.FromSeconds((double)outputIndex / Options.TargetFrameRate);

                    var promotedFrames = 0;
                    // Advances to the newest source frame due by this tick, decoding a replacement
                    // each time. For 30 fps output from a 60 fps source, tick 1 is at 33.3 ms with
                    // a 50 ms limit. Frames at 16.7 and 33.3 ms are promoted in turn, and the 16.7
                    // ms frame counts as dropped without ever being shown.
                    while (hasNext && nextSlot!.PresentationTime <= outputTimestamp + _promotionTolerance)
                    {
                        // Only frames skipped over count as dropped; the last one promoted is the
                        // one shown.
                        if (promotedFrames > 0)
                        {
                            UpdateStatistics(static stats => stats.DroppedFrames++);
                        }

                        // Drops the timing loop's hold on the old frame; the slot returns to the
                        // pool once any queued deliveries of it finish too.
                        currentSlot!.ReleaseDecodeReference(slotPool);
                        currentSlot = nextSlot!;
                        promotedFrames++;
                        nextSlot = RentAndDecode(slotPool, pipeline, _cts.Token);
                        hasNext = nextSlot is not null;
                    }

                    // No new source frame arrived since the last tick, so the same slot would be
                    // shown again, as when a 24 fps source runs at 60 fps output.
                    var duplicate = emittedLastOutput && promotedFrames == 0;
                    // Skipping still advances the tick, so timing stays on the output clock.
                    if (duplicate && !Options.DeliverDuplicateFrames)
                    {
                        emittedLastOutput = true;
                        outputIndex++;
                        if (!hasNext && emittedLastOutput)
                        {
                            break;
                        }

                        if (Stopwatch.GetTimestamp() >= nextReportTimestamp)
                        {
                            nextReportTimestamp += Stopwatch.Frequency;
                            StatisticsUpdated?.Invoke(this, GetStatistics());
                        }

                        continue;
                    }
                    else
                    {
                        // Queues the slot with an extra reference while the loop keeps its own, so
                        // the same slot can be queued again as a duplicate.
                        EnqueueForDelivery(deliveryChannel, slotPool, currentSlot!, outputIndex, duplicate, outputTimestamp);
                    }

                    emittedLastOutput = true;
                    outputIndex++;

                    // With no next frame, the current one is the last: it is shown on this tick
                    // and the run ends instead of repeating it. A looping source keeps hasNext
                    // true because the pipeline restarts rather than reporting the end.
                    if (!hasNext && emittedLastOutput)
                    {
                        break;
                    }

                    // Fires at most once per tick; after a stall it fires on the following ticks
                    // until the one-second schedule catches up.
                    if (Stopwatch.GetTimestamp() >= nextReportTimestamp)
                    {
                        nextReportTimestamp += Stopwatch.Frequency;
                        StatisticsUpdated?.Invoke(this, GetStatistics());
                    }
                }
            }
            finally
            {
                // Releases the loop's references on every exit, including cancellation inside
                // RentAndDecode or WaitUntil; the channel's references are released by the
                // delivery loop.
                currentSlot!.ReleaseDecodeReference(slotPool);
                nextSlot?.ReleaseDecodeReference(slotPool);
            }

            // Normal end: the handler drains the queued frames, and awaiting rethrows any handler
            // error, which the general catch then reports.
            deliveryChannel.Writer.TryComplete();
            await deliveryTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Stop path: the channel is completed and the delivery loop awaited before the run
            // ends, so no handler call outlives the run.
            deliveryChannel?.Writer.TryComplete();
            if (deliveryTask is not null)
            {
                await deliveryTask.ConfigureAwait(false);
            }
        }
        catch (Exception exception)
        {
            // Any other error, including a handler error rethrown by the await above, is kept and
            // passed to the delivery loop through the channel so it stops too.
            terminalError = exception;
            deliveryChannel?.Writer.TryComplete(exception);
            if (deliveryTask is not null)
            {
                try
                {
                    await deliveryTask.ConfigureAwait(false);
                }
                catch
                {
                    // Source processing fault is the primary external signal.
                }
            }

            // Raised before Stopped, on the worker thread.
            Faulted?.Invoke(this, exception);
        }
        finally
        {
            // Stopped is raised before _worker is cleared, so IsRunning still reads true inside a
            // Stopped handler.
            Stopped?.Invoke(this);
            lock (_syncRoot)
            {
                // Clearing here lets Start begin a new run; it happens under the lock that Start
                // and StopAsync take.
                _worker = null;
                _cts?.Dispose();
                _cts = null;
            }

            if (terminalError is not null)
            {
                // Rethrows with the original stack, so the run's task, seen through Completion or
                // StopAsync, fails with the source error.
                ExceptionDispatchInfo.Capture(terminalError).Throw();
            }
        }
    }

    /// <summary>
    /// Each item's delivery reference is released in finally even when the handler throws, so a
    /// failing handler does not keep slots. Canceling the token ends the foreach with
    /// OperationCanceledException.
    /// </summary>
    private async Task RunDeliveryLoopAsync(
        ChannelReader<DeliveryFrameItem> reader,
        FrameSlotPool slotPool,
        CancellationToken cancellationToken)
    {
        await foreach (var item in reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            try
            {
                var deliverStart = Stopwatch.GetTimestamp();
                EmitFrame(item);
                var deliverElapsed = Stopwatch.GetElapsedTime(deliverStart);
                UpdateStatistics(stats =>
                {
                    stats.DeliveredFrames++;
                    if (item.IsDuplicate)
                    {
                        stats.DuplicatedFrames++;
                    }

                    // Running mean over delivered frames; see UpdateAverage.
                    stats.AverageDeliverMilliseconds = UpdateAverage(stats.AverageDeliverMilliseconds, stats.DeliveredFrames, deliverElapsed.TotalMilliseconds);
                    // Records the source time of the frame just delivered, not its output tick.
                    stats.LastSourceTimestamp = item.Slot.PresentationTime;
                    stats.LastUpdatedUtc = DateTimeOffset.UtcNow;
                });
            }
            finally
            {
                item.Slot.ReleaseDeliveryReference(slotPool);
            }
        }
    }

    /// <summary>
    /// Blocks until a slot is free, so decoding runs at most the pool size ahead of delivery. At
    /// the end of the source the just-rented slot is released straight back, so null means the
    /// source ended with no slot held.
    /// </summary>
    private static FrameBufferSlot? RentAndDecode(FrameSlotPool slotPool, NativeDecodePipeline pipeline, CancellationToken cancellationToken)
    {
        var slot = slotPool.Rent(cancellationToken);
        if (pipeline.TryDecodeInto(slot, cancellationToken))
        {
            return slot;
        }

        slot.ReleaseDecodeReference(slotPool);
        return null;
    }

    /// <summary>
    /// Never blocks the timing loop. When the channel is full it removes the oldest queued item and
    /// retries, so the newest frames win. With MaxQueuedFrames 2 holding ticks 5 and 6, queuing
    /// tick 7 discards 5, counts one drop and releases its reference.
    /// </summary>
    private void EnqueueForDelivery(
        Channel<DeliveryFrameItem> deliveryChannel,
        FrameSlotPool slotPool,
        FrameBufferSlot slot,
        long sequence,
        bool isDuplicate,
        TimeSpan outputTimestamp)
    {
        var item = new DeliveryFrameItem(slot, sequence, isDuplicate, outputTimestamp);
        slot.AddDeliveryReference();

        while (!deliveryChannel.Writer.TryWrite(item))
        {
            if (deliveryChannel.Reader.TryRead(out var staleItem))
            {
                UpdateStatistics(static stats => stats.DroppedFrames++);
                staleItem.Slot.ReleaseDeliveryReference(slotPool);
            }
            else
            {
                // There was nothing to discard, so the new item itself is dropped and the
                // reference added above is given back.
                slot.ReleaseDeliveryReference(slotPool);
                UpdateStatistics(static stats => stats.DroppedFrames++);
                return;
            }
        }
    }

    /// <summary>
    /// Reads the handler once so an unsubscribe on another thread cannot null it between the check
    /// and the call. The slot buffer is pinned only while the handler runs, so the frame's pointer
    /// is valid only until it returns.
    /// </summary>
    private unsafe void EmitFrame(in DeliveryFrameItem item)
    {
        var handler = FrameDecoded;
        if (handler is null)
        {
            return;
        }

        fixed (byte* buffer = item.Slot.Buffer)
        {
            var frame = new DecodedVideoFrame(
                buffer,
                item.Slot.Length,
                item.Slot.Width,
                item.Slot.Height,
                item.Slot.Stride,
                item.Sequence,
                item.IsDuplicate,
                item.Slot.PresentationTime,
                item.OutputTimestamp,
                Options.Rotation,
                Options.OutputKind);
            handler(this, in frame);
        }
    }

    /// <summary>
    /// One queued delivery: a slot plus the tick it was chosen for. A repeated frame puts the same
    /// slot in several items.
    /// </summary>
    private readonly record struct DeliveryFrameItem(
        FrameBufferSlot Slot,
        long Sequence,
        bool IsDuplicate,
        TimeSpan OutputTimestamp);

    /// <summary>
    /// Fixed set of BufferPoolSize slots allocated up front. The semaphore counts free slots and
    /// makes Rent wait, while the queue holds the slots themselves.
    /// </summary>
    private sealed class FrameSlotPool
    {
        private readonly ConcurrentQueue<FrameBufferSlot> _available = new();
        private readonly SemaphoreSlim _availableSignal;

        public FrameSlotPool(FFmpegDecoderOptions options)
        {
            _availableSignal = new SemaphoreSlim(options.BufferPoolSize, options.BufferPoolSize);
            for (var i = 0; i < options.BufferPoolSize; i++)
            {
                _available.Enqueue(new FrameBufferSlot(options));
            }
        }

        public FrameBufferSlot Rent(CancellationToken cancellationToken)
        {
            // Throws OperationCanceledException if the token is canceled while waiting.
            _availableSignal.Wait(cancellationToken);
            FrameBufferSlot? slot;
            // Return enqueues before releasing the semaphore, so a passed Wait normally finds a
            // slot; the loop yields until it does.
            while (!_available.TryDequeue(out slot))
            {
                Thread.Sleep(0);
            }

            // The slot starts at one reference, held by the timing loop.
            slot.AcquireDecodeReference();
            return slot;
        }

        public void Return(FrameBufferSlot slot)
        {
            // Clears length, timestamp and count so the next renter starts from zero.
            slot.Reset();
            _available.Enqueue(slot);
            _availableSignal.Release();
        }
    }

    /// <summary>
    /// One output-sized BGRA buffer with a reference count: one decode reference from renting plus
    /// one per queued delivery. Whichever release takes the count to zero returns the slot.
    /// Example: rent (1), queue (2), queue again as a duplicate (3), then two deliveries and the
    /// timing loop's release bring it to 0.
    /// </summary>
    private sealed class FrameBufferSlot
    {
        private int _referenceCount;

        public FrameBufferSlot(FFmpegDecoderOptions options)
        {
            Width = options.OutputWidth;
            Height = options.OutputHeight;
            // Four bytes per pixel, matching the bgra format the filter graph ends with; 1920 wide
            // gives 7680 bytes per row.
            Stride = options.OutputWidth * 4;
            // 1920x1080 gives 8,294,400 bytes; the Max calls keep a zero size from producing an
            // empty array.
            var bufferLength = Math.Max(1, Height * Math.Max(Stride, 1));
            // Left uninitialized because CopyFilteredBgra overwrites every row before the buffer
            // is read.
            Buffer = GC.AllocateUninitializedArray<byte>(bufferLength);
        }

        public byte[] Buffer { get; private set; }

        public int Width { get; }

        public int Height { get; }

        public int Stride { get; }

        public int Length { get; set; }

        public TimeSpan PresentationTime { get; set; }

        /// <summary>
        /// Grows only; old contents are not copied, since the caller overwrites the whole buffer.
        /// </summary>
        public void EnsureCapacity(int requiredLength)
        {
            if (Buffer.Length >= requiredLength)
            {
                return;
            }

            Buffer = GC.AllocateUninitializedArray<byte>(requiredLength);
        }

        public void AcquireDecodeReference()
        {
            // Assigns rather than increments, because a rented slot comes out of Reset with a
            // count of zero.
            _referenceCount = 1;
        }

        public void AddDeliveryReference()
        {
            // Atomic because the delivery loop releases on another thread.
            Interlocked.Increment(ref _referenceCount);
        }

        public void ReleaseDecodeReference(FrameSlotPool slotPool)
        {
            ReleaseReference(slotPool);
        }

        public void ReleaseDeliveryReference(FrameSlotPool slotPool)
        {
            ReleaseReference(slotPool);
        }

        public void Reset()
        {
            Length = 0;
            PresentationTime = TimeSpan.Zero;
            _referenceCount = 0;
        }

        private void ReleaseReference(FrameSlotPool slotPool)
        {
            // The decrement is atomic, so exactly one releasing thread sees zero and returns the
            // slot.
            if (Interlocked.Decrement(ref _referenceCount) == 0)
            {
                slotPool.Return(this);
            }
        }
    }

    /// <summary>
    /// Owns every native FFmpeg object of one session: the demuxer, the decoder, the filter graph,
    /// two frames and a packet. The constructor opens them in dependency order, and TryDecodeInto
    /// drives packet reading, decoding, filtering and copying into a slot.
    /// </summary>
    private sealed unsafe class NativeDecodePipeline : IDisposable
    {
        private readonly VideoDecoderSession _owner;
        private readonly FFmpegDecoderOptions _options;
        private readonly AVRational _streamTimeBase;
        private readonly TimeSpan _estimatedSourceFrameDuration;
        private readonly int _streamIndex;

        private AVFormatContext* _formatContext;
        private AVCodecContext* _codecContext;
        private AVFilterGraph* _filterGraph;
        private AVFilterContext* _bufferSourceContext;
        private AVFilterContext* _bufferSinkContext;
        private AVFrame* _decodedFrame;
        private AVFrame* _filteredFrame;
        private AVPacket* _packet;
        /// <summary>
        /// long.MinValue marks a first timestamp not yet seen, so the first timed frame of each
        /// pass defines time zero.
        /// </summary>
        private long _firstPts = long.MinValue;
        /// <summary>
        /// Counts the frames of the current pass; it times frames that carry no timestamp.
        /// </summary>
        private long _sourceFrameIndex;
        /// <summary>
        /// Set once the flush packet has been sent at the end of input, so a second end of input
        /// ends decoding.
        /// </summary>
        private bool _draining;
        /// <summary>
        /// Added to every timestamp so a looped pass continues after the previous one instead of
        /// restarting at zero.
        /// </summary>
        private TimeSpan _timelineOffset;
        /// <summary>
        /// Floor for new timestamps, which keeps them non-decreasing.
        /// </summary>
        private TimeSpan _lastPresentationTime;

        public NativeDecodePipeline(VideoDecoderSession owner, FFmpegDecoderOptions options)
        {
            _owner = owner;
            _options = options;

            try
            {
                AVFormatContext* formatContext = null;
                // avformat_open_input writes the opened context through the address of a local,
                // since a field of a class instance cannot have its address taken without pinning.
                ThrowIfError(ffmpeg.avformat_open_input(&formatContext, options.Source, null, null), "avformat_open_input");
                _formatContext = formatContext;

                ThrowIfError(ffmpeg.avformat_find_stream_info(_formatContext, null), "avformat_find_stream_info");

                AVCodec* decoder = null;
                // Returns the stream index or a negative error, which ThrowIfError checks; it may
                // also hand back the decoder it chose.
                _streamIndex = ffmpeg.av_find_best_stream(_formatContext, AVMediaType.AVMEDIA_TYPE_VIDEO, -1, -1, &decoder, 0);
                ThrowIfError(_streamIndex, "av_find_best_stream");

                var videoStream = _formatContext->streams[_streamIndex];
                _streamTimeBase = videoStream->time_base;
                if (decoder is null)
                {
                    // When no decoder came back, it is looked up by the stream's codec id.
                    decoder = ffmpeg.avcodec_find_decoder(videoStream->codecpar->codec_id);
                }

                if (decoder is null)
                {
                    throw new InvalidOperationException("Unable to find a matching FFmpeg video decoder.");
                }

                _codecContext = ffmpeg.avcodec_alloc_context3(decoder);
                if (_codecContext is null)
                {
                    throw new InvalidOperationException("Unable to allocate codec context.");
                }

                ThrowIfError(ffmpeg.avcodec_parameters_to_context(_codecContext, videoStream->codecpar), "avcodec_parameters_to_context");
                // Zero or negative configured counts become one thread.
                _codecContext->thread_count = ResolveThreadCount(options.DecodeThreadCount);
                ThrowIfError(ffmpeg.avcodec_open2(_codecContext, decoder, null), "avcodec_open2");

                _decodedFrame = AllocateFrame();
                _filteredFrame = AllocateFrame();
                _packet = AllocatePacket();

                InitializeFilterGraph(videoStream);
                _estimatedSourceFrameDuration = ResolveSourceFrameDuration(_formatContext, videoStream, options.TargetFrameRate);
            }
            catch
            {
                // The caller's using never gets a pipeline whose constructor throws, so what was
                // opened so far is freed here.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Follows FFmpeg's send/receive model: it tries to take a decoded frame and, on EAGAIN,
        /// feeds one more packet and tries again. It returns true with the slot filled, or false at
        /// the end of the source, and throws on cancellation or any other FFmpeg error. The
        /// recorded decode time covers timestamp resolution, filtering and copying, not codec work
        /// done before receive.
        /// </summary>
        public bool TryDecodeInto(FrameBufferSlot slot, CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var receiveResult = ffmpeg.avcodec_receive_frame(_codecContext, _decodedFrame);
                if (receiveResult == 0)
                {
                    var decodeStart = Stopwatch.GetTimestamp();
                    // Read before TransformFrame, which unreferences _decodedFrame.
                    var presentationTimestamp = ResolvePresentationTimestamp(_decodedFrame);
                    TransformFrame(slot);
                    slot.PresentationTime = presentationTimestamp;
                    _lastPresentationTime = presentationTimestamp;
                    // Counted only for frames returned, so frames without timestamps are spaced
                    // one estimated duration apart.
                    _sourceFrameIndex++;
                    var decodeElapsed = Stopwatch.GetElapsedTime(decodeStart);
                    UpdateOwnerStatistics(decodeElapsed);
                    return true;
                }

                if (receiveResult == ffmpeg.AVERROR_EOF)
                {
                    return false;
                }

                if (receiveResult != ffmpeg.AVERROR(ffmpeg.EAGAIN))
                {
                    ThrowIfError(receiveResult, "avcodec_receive_frame");
                }

                if (!TryFeedDecoder(cancellationToken))
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Each pointer is copied to a local because the free functions take its address and null
        /// it. The field is then cleared, so a repeated Dispose, including one from the failing
        /// constructor, frees nothing twice.
        /// </summary>
        public void Dispose()
        {
            if (_packet is not null)
            {
                var packet = _packet;
                ffmpeg.av_packet_free(&packet);
                _packet = null;
            }

            if (_filteredFrame is not null)
            {
                var frame = _filteredFrame;
                ffmpeg.av_frame_free(&frame);
                _filteredFrame = null;
            }

            if (_decodedFrame is not null)
            {
                var frame = _decodedFrame;
                ffmpeg.av_frame_free(&frame);
                _decodedFrame = null;
            }

            if (_codecContext is not null)
            {
                var codecContext = _codecContext;
                ffmpeg.avcodec_free_context(&codecContext);
                _codecContext = null;
            }

            if (_filterGraph is not null)
            {
                var filterGraph = _filterGraph;
                ffmpeg.avfilter_graph_free(&filterGraph);
                _filterGraph = null;
            }

            if (_formatContext is not null)
            {
                var formatContext = _formatContext;
                ffmpeg.avformat_close_input(&formatContext);
                _formatContext = null;
            }
        }

        /// <summary>
        /// Pushes the decoded frame through the filter graph and copies the single output frame
        /// into the slot. A negative result from the sink, including no frame ready yet, throws, so
        /// the chain must produce one output per input. The finally unreferences both frames on
        /// every path so the next receive starts empty.
        /// </summary>
        private void TransformFrame(FrameBufferSlot slot)
        {
            try
            {
                ThrowIfError(ffmpeg.av_buffersrc_add_frame_flags(_bufferSourceContext, _decodedFrame, 0), "av_buffersrc_add_frame_flags");
                ffmpeg.av_frame_unref(_decodedFrame);
                ThrowIfError(ffmpeg.av_buffersink_get_frame(_bufferSinkContext, _filteredFrame), "av_buffersink_get_frame");
                CopyFilteredBgra(slot);
            }
            finally
            {
                ffmpeg.av_frame_unref(_decodedFrame);
                ffmpeg.av_frame_unref(_filteredFrame);
            }
        }

        /// <summary>
        /// Copies row by row because FFmpeg's linesize can exceed width × 4 with padding, and takes
        /// only OutputWidth × 4 bytes of each row. This relies on the filter chain producing
        /// exactly OutputWidth by OutputHeight.
        /// </summary>
        private void CopyFilteredBgra(FrameBufferSlot slot)
        {
            var rowBytes = _options.OutputWidth * 4;
            slot.EnsureCapacity(slot.Stride * _options.OutputHeight);

            fixed (byte* destinationBase = slot.Buffer)
            {
                for (var row = 0; row < _options.OutputHeight; row++)
                {
                    var source = _filteredFrame->data[0] + row * _filteredFrame->linesize[0];
                    var destination = destinationBase + row * slot.Stride;
                    Buffer.MemoryCopy(source, destination, rowBytes, rowBytes);
                }
            }

            slot.Length = slot.Stride * _options.OutputHeight;
        }

        /// <summary>
        /// Builds buffer source → parsed chain → buffersink. The source is described from the
        /// opened decoder's size and pixel format and from the stream time base, with a missing
        /// aspect ratio treated as 1:1.
        /// </summary>
        private void InitializeFilterGraph(AVStream* stream)
        {
            _filterGraph = ffmpeg.avfilter_graph_alloc();
            if (_filterGraph is null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg filter graph.");
            }

            _filterGraph->nb_threads = ResolveThreadCount(_options.FilterThreadCount);

            var buffer = ffmpeg.avfilter_get_by_name("buffer");
            var sink = ffmpeg.avfilter_get_by_name("buffersink");
            if (buffer is null || sink is null)
            {
                throw new InvalidOperationException("Unable to locate required FFmpeg filters.");
            }

            var sampleAspectRatio = stream->sample_aspect_ratio.num != 0 && stream->sample_aspect_ratio.den != 0
                ? stream->sample_aspect_ratio
                : new AVRational { num = 1, den = 1 };

            var sourceArgs =
                $"video_size={_codecContext->width}x{_codecContext->height}:pix_fmt={(int)_codecContext->pix_fmt}:time_base={_streamTimeBase.num}/{_streamTimeBase.den}:pixel_aspect={sampleAspectRatio.num}/{sampleAspectRatio.den}";

            AVFilterContext* sourceContext = null;
            AVFilterContext* sinkContext = null;
            ThrowIfError(
                ffmpeg.avfilter_graph_create_filter(&sourceContext, buffer, "in", sourceArgs, null, _filterGraph),
                "avfilter_graph_create_filter(buffer)");
            ThrowIfError(
                ffmpeg.avfilter_graph_create_filter(&sinkContext, sink, "out", null, null, _filterGraph),
                "avfilter_graph_create_filter(buffersink)");

            _bufferSourceContext = sourceContext;
            _bufferSinkContext = sinkContext;

            AVFilterInOut* outputs = null;
            AVFilterInOut* inputs = null;
            try
            {
                outputs = ffmpeg.avfilter_inout_alloc();
                inputs = ffmpeg.avfilter_inout_alloc();
                if (inputs is null || outputs is null)
                {
                    throw new InvalidOperationException("Unable to allocate FFmpeg filter graph endpoints.");
                }

                // To the parser, the open output labeled "in" is the buffer source and the open
                // input labeled "out" is the sink, so the description string joins in to out. The
                // names use av_strdup because avfilter_inout_free frees them.
                outputs->name = ffmpeg.av_strdup("in");
                outputs->filter_ctx = _bufferSourceContext;
                outputs->pad_idx = 0;
                outputs->next = null;

                inputs->name = ffmpeg.av_strdup("out");
                inputs->filter_ctx = _bufferSinkContext;
                inputs->pad_idx = 0;
                inputs->next = null;

                var filterDescription = BuildFilterDescription();
                // The parser takes and may replace both lists; whatever remains is freed in
                // finally.
                ThrowIfError(ffmpeg.avfilter_graph_parse_ptr(_filterGraph, filterDescription, &inputs, &outputs, null), "avfilter_graph_parse_ptr");
                // Links filters and negotiates formats; a negotiation failure surfaces here.
                ThrowIfError(ffmpeg.avfilter_graph_config(_filterGraph, null), "avfilter_graph_config");
            }
            finally
            {
                if (inputs is not null)
                {
                    ffmpeg.avfilter_inout_free(&inputs);
                }

                if (outputs is not null)
                {
                    ffmpeg.avfilter_inout_free(&outputs);
                }
            }
        }

        /// <summary>
        /// Builds the chain in the order crop, rotate, scale, convert to bgra, tracking width and
        /// height after each step so scale is added only when the size differs from the output. A
        /// 1920x1080 source with Rotate90 and a 1080x1920 output gives
        /// "transpose=clock,format=pix_fmts=bgra".
        /// </summary>
        private string BuildFilterDescription()
        {
            var filters = new List<string>(4);
            var currentWidth = _codecContext->width;
            var currentHeight = _codecContext->height;

            if (_options.UseBackgroundCrop)
            {
                // Crop settings are fractions of the source: width 0.5, height 0.5, X 0.25 and Y
                // 0.25 on 1920x1080 give crop=960:540:480:270. Sizes stay between 1 and the source
                // size, and the origin is clamped so the crop stays inside.
                var cropWidth = Math.Max(1, Math.Min(currentWidth, (int)Math.Round(currentWidth * _options.BackgroundCropWidth)));
                var cropHeight = Math.Max(1, Math.Min(currentHeight, (int)Math.Round(currentHeight * _options.BackgroundCropHeight)));
                var maxCropX = Math.Max(0, currentWidth - cropWidth);
                var maxCropY = Math.Max(0, currentHeight - cropHeight);
                var cropX = Math.Clamp((int)Math.Round(currentWidth * _options.BackgroundCropX), 0, maxCropX);
                var cropY = Math.Clamp((int)Math.Round(currentHeight * _options.BackgroundCropY), 0, maxCropY);

                AlignCropToPixelFormat(ref cropX, ref cropY, ref cropWidth, ref cropHeight, currentWidth, currentHeight);

                filters.Add($"crop={cropWidth}:{cropHeight}:{cropX}:{cropY}");
                currentWidth = cropWidth;
                currentHeight = cropHeight;
            }

            switch (_options.Rotation)
            {
                case VideoFrameRotation.Rotate90:
                    filters.Add("transpose=clock");
                    (currentWidth, currentHeight) = (currentHeight, currentWidth);
                    break;
                case VideoFrameRotation.Rotate180:
                    // 180 degrees is done as a horizontal plus a vertical flip, leaving the size
                    // unchanged.
                    filters.Add("hflip");
                    filters.Add("vflip");
                    break;
                case VideoFrameRotation.Rotate270:
                    filters.Add("transpose=cclock");
                    (currentWidth, currentHeight) = (currentHeight, currentWidth);
                    break;
            }

            if (currentWidth != _options.OutputWidth || currentHeight != _options.OutputHeight)
            {
                var scaleFlags = BuildScaleFlags(_options.ScaleQuality);
                filters.Add($"scale={_options.OutputWidth}:{_options.OutputHeight}:flags={scaleFlags}");
            }

            // Always last, so the sink yields the four-byte BGRA layout the slots expect.
            filters.Add("format=pix_fmts=bgra");
            return string.Join(',', filters);
        }

        /// <summary>
        /// Snaps the crop to the chroma subsampling grid of the decoder's pixel format. With 2x2
        /// subsampling, x 481 and width 959 become 480 and 958. The later checks pull width or
        /// height back inside the source, and the result is at least 1. An unknown pixel format
        /// leaves the crop as computed.
        /// </summary>
        private void AlignCropToPixelFormat(ref int cropX, ref int cropY, ref int cropWidth, ref int cropHeight, int sourceWidth, int sourceHeight)
        {
            var descriptor = ffmpeg.av_pix_fmt_desc_get(_codecContext->pix_fmt);
            if (descriptor is null)
            {
                return;
            }

            // A log2 chroma shift of 1 gives an alignment of 2; a shift of 0 gives 1, meaning no
            // snapping.
            var horizontalAlignment = Math.Max(1, 1 << descriptor->log2_chroma_w);
            var verticalAlignment = Math.Max(1, 1 << descriptor->log2_chroma_h);

            cropX = AlignDown(cropX, horizontalAlignment);
            cropY = AlignDown(cropY, verticalAlignment);
            cropWidth = Math.Max(horizontalAlignment, AlignDown(cropWidth, horizontalAlignment));
            cropHeight = Math.Max(verticalAlignment, AlignDown(cropHeight, verticalAlignment));

            if (cropX + cropWidth > sourceWidth)
            {
                cropWidth = Math.Max(horizontalAlignment, AlignDown(sourceWidth - cropX, horizontalAlignment));
            }

            if (cropY + cropHeight > sourceHeight)
            {
                cropHeight = Math.Max(verticalAlignment, AlignDown(sourceHeight - cropY, verticalAlignment));
            }

            if (cropWidth > sourceWidth)
            {
                cropWidth = AlignDown(sourceWidth, horizontalAlignment);
            }

            if (cropHeight > sourceHeight)
            {
                cropHeight = AlignDown(sourceHeight, verticalAlignment);
            }

            cropWidth = Math.Max(1, cropWidth);
            cropHeight = Math.Max(1, cropHeight);
        }

        /// <summary>
        /// Rounds down to a multiple, so 7 with 4 gives 4; negative values become 0.
        /// </summary>
        private static int AlignDown(int value, int alignment)
        {
            if (alignment <= 1)
            {
                return Math.Max(0, value);
            }

            return Math.Max(0, value - (value % alignment));
        }

        /// <summary>
        /// Values are swscale flag names joined with +; any other enum value falls back to the
        /// Bicubic choice.
        /// </summary>
        private static string BuildScaleFlags(FFmpegScaleQuality quality)
        {
            return quality switch
            {
                FFmpegScaleQuality.FastBilinear => "fast_bilinear",
                FFmpegScaleQuality.Bilinear => "bilinear",
                FFmpegScaleQuality.Bicubic => "bicubic+accurate_rnd+full_chroma_int",
                FFmpegScaleQuality.Lanczos => "lanczos+accurate_rnd+full_chroma_int",
                _ => "bicubic+accurate_rnd+full_chroma_int"
            };
        }

        /// <summary>
        /// Reads packets, skipping other streams, until one for the video stream is sent. At the
        /// end of input it either seeks back to loop or sends the null flush packet once so the
        /// decoder releases its buffered frames. A second end of input while draining returns
        /// false. The packet is unreferenced before each read so the last read's data is freed.
        /// </summary>
        private bool TryFeedDecoder(CancellationToken cancellationToken)
        {
            while (true)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ffmpeg.av_packet_unref(_packet);
                var readResult = ffmpeg.av_read_frame(_formatContext, _packet);
                if (readResult == ffmpeg.AVERROR_EOF)
                {
                    if (_options.Loop)
                    {
                        RestartInput();
                        continue;
                    }

                    if (_draining)
                    {
                        return false;
                    }

                    ThrowIfError(ffmpeg.avcodec_send_packet(_codecContext, null), "avcodec_send_packet(flush)");
                    _draining = true;
                    return true;
                }

                ThrowIfError(readResult, "av_read_frame");
                if (_packet->stream_index != _streamIndex)
                {
                    continue;
                }

                ThrowIfError(ffmpeg.avcodec_send_packet(_codecContext, _packet), "avcodec_send_packet");
                _draining = false;
                return true;
            }
        }

        /// <summary>
        /// Joins the next pass onto the timeline one source frame after the last frame shown: a
        /// last frame at 9.96 s with 40 ms frames gives an offset of 10.0 s. The decoder is flushed
        /// after the seek so frames from before it are dropped.
        /// </summary>
        private void RestartInput()
        {
            _timelineOffset = _lastPresentationTime + _estimatedSourceFrameDuration;
            _lastPresentationTime = _timelineOffset;
            _firstPts = long.MinValue;
            _sourceFrameIndex = 0;
            _draining = false;
            ThrowIfError(ffmpeg.av_seek_frame(_formatContext, _streamIndex, 0, ffmpeg.AVSEEK_FLAG_BACKWARD), "av_seek_frame");
            ffmpeg.avcodec_flush_buffers(_codecContext);
        }

        /// <summary>
        /// Prefers best_effort_timestamp, then pts, converting the distance from the pass's first
        /// timestamp with the stream time base. Time base 1/90000, first pts 3000 and pts 6000 give
        /// 33.3 ms. Frames with neither use index × estimated duration. Negative values clamp to
        /// zero, and anything earlier than the last timestamp is raised to it, so output time never
        /// runs backward.
        /// </summary>
        private TimeSpan ResolvePresentationTimestamp(AVFrame* frame)
        {
            var pts = frame->best_effort_timestamp;
            if (pts == ffmpeg.AV_NOPTS_VALUE)
            {
                pts = frame->pts;
            }

            TimeSpan timestamp;
            if (pts == ffmpeg.AV_NOPTS_VALUE)
            {
                timestamp = TimeSpan.FromTicks(_estimatedSourceFrameDuration.Ticks * _sourceFrameIndex);
            }
            else
            {
                if (_firstPts == long.MinValue)
                {
                    _firstPts = pts;
                }

                var seconds = (pts - _firstPts) * ffmpeg.av_q2d(_streamTimeBase);
                timestamp = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            }

            timestamp += _timelineOffset;
            if (timestamp < _lastPresentationTime)
            {
                timestamp = _lastPresentationTime;
            }

            return timestamp;
        }

        /// <summary>
        /// Runs on the decoding thread and shares the session's statistics lock with the delivery
        /// loop.
        /// </summary>
        private void UpdateOwnerStatistics(TimeSpan decodeElapsed)
        {
            _owner.UpdateStatistics(stats =>
            {
                stats.DecodedFrames++;
                stats.AverageDecodeMilliseconds = UpdateAverage(stats.AverageDecodeMilliseconds, stats.DecodedFrames, decodeElapsed.TotalMilliseconds);
                stats.LastUpdatedUtc = DateTimeOffset.UtcNow;
            });
        }

        private static AVFrame* AllocateFrame()
        {
            var frame = ffmpeg.av_frame_alloc();
            if (frame is null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg frame.");
            }

            return frame;
        }

        private static AVPacket* AllocatePacket()
        {
            var packet = ffmpeg.av_packet_alloc();
            if (packet is null)
            {
                throw new InvalidOperationException("Unable to allocate FFmpeg packet.");
            }

            return packet;
        }

        /// <summary>
        /// Tries the guessed rate, then the average and the real base frame rates, and last the
        /// target rate; 30000/1001 gives about 33.37 ms. The result times frames without timestamps
        /// and spaces looped passes.
        /// </summary>
        private static TimeSpan ResolveSourceFrameDuration(AVFormatContext* formatContext, AVStream* stream, int targetFrameRate)
        {
            var frameRate = RationalToDouble(ffmpeg.av_guess_frame_rate(formatContext, stream, null));
            if (frameRate <= 0d)
            {
                frameRate = RationalToDouble(stream->avg_frame_rate);
            }

            if (frameRate <= 0d)
            {
                frameRate = RationalToDouble(stream->r_frame_rate);
            }

            if (frameRate <= 0d)
            {
                frameRate = targetFrameRate;
            }

            return TimeSpan.FromSeconds(1d / frameRate);
        }

        /// <summary>
        /// A zero denominator counts as unknown (0), so the caller falls through to the next source
        /// of a rate.
        /// </summary>
        private static double RationalToDouble(AVRational rational)
        {
            if (rational.den != 0)
            {
                return (double)rational.num / rational.den;
            }

            return 0d;
        }

        private static int ResolveThreadCount(int configuredValue)
        {
            return configuredValue <= 0 ? 1 : configuredValue;
        }

        /// <summary>
        /// FFmpeg reports errors as negative codes; zero and positive results, such as a stream
        /// index, pass through.
        /// </summary>
        private static void ThrowIfError(int errorCode, string operation)
        {
            if (errorCode < 0)
            {
                throw new FFmpegException(operation, errorCode);
            }
        }
    }

    /// <summary>
    /// Sleeps in steps on the token's wait handle, so cancellation wakes it at once. Above 2 ms it
    /// sleeps the remainder minus half a millisecond, floored, so 7.3 ms remaining sleeps 6 ms and
    /// then rechecks. Between 1 and 2 ms it sleeps 1 ms. Under 1 ms it returns without spinning, so
    /// a tick can start up to 1 ms early.
    /// </summary>
    private static void WaitUntil(long dueAt, CancellationToken cancellationToken)
    {
        for (;;)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var remainingTicks = dueAt - Stopwatch.GetTimestamp();
            if (remainingTicks <= 0)
            {
                return;
            }

            var remainingMilliseconds = (remainingTicks * 1000d) / Stopwatch.Frequency;
            if (remainingMilliseconds >= 2d)
            {
                var waitTime = Math.Max(1, (int)Math.Floor(remainingMilliseconds - 0.5));
                cancellationToken.WaitHandle.WaitOne(waitTime);
                continue;
            }

            if (remainingMilliseconds >= 1d)
            {
                cancellationToken.WaitHandle.WaitOne(1);
                continue;
            }

            return;
        }
    }

    /// <summary>
    /// Runs the given change under the lock on _statistics; the timing, decoding and delivery
    /// threads all update through here.
    /// </summary>
    private void UpdateStatistics(Action<VideoDecoderStatistics> update)
    {
        lock (_statistics)
        {
            update(_statistics);
        }
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }

    /// <summary>
    /// The default name is the source file name without extension plus eight hex digits from the
    /// first four bytes of a SHA-256 over the upper-cased full path. The same file reached by a
    /// different relative path or letter case therefore gets the same name, for example clip.mp4
    /// gives clip- followed by those digits.
    /// </summary>
    private static string BuildSessionName(string source)
    {
        var normalized = Path.GetFullPath(source).ToUpperInvariant();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = Convert.ToHexString(SHA256.HashData(bytes).AsSpan()[..4]);
        return $"{Path.GetFileNameWithoutExtension(source)}-{hash}";
    }

    /// <summary>
    /// Incremental mean: with a mean of 10 over two values and 16 as the third (count 3), the
    /// result is 10 + 6 / 3 = 12. A count of one or less restarts the mean at the new value.
    /// </summary>
    private static double UpdateAverage(double current, long count, double nextValue)
    {
        if (count <= 1)
        {
            return nextValue;
        }

        return current + (nextValue - current) / count;
    }
}
