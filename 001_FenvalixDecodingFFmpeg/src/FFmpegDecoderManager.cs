/*
 * Keeps a registry of decoder sessions keyed by session name, compared ordinally. CreateSession
 * validates the options, builds a session and registers it, disposing it again if the name is
 * taken. Each registered session's Stopped event removes it from the registry, and DisposeAsync
 * stops and disposes each remaining session in turn before clearing the registry.
 */
using System.Collections.Concurrent;

namespace Fenvalix.Decoding.FFmpeg;

public sealed class FFmpegDecoderManager : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, VideoDecoderSession> _sessions = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns a snapshot array, so later adds or removals do not change a collection already
    /// handed out.
    /// </summary>
    public IReadOnlyCollection<VideoDecoderSession> Sessions => _sessions.Values.ToArray();

    public VideoDecoderSession CreateSession(FFmpegDecoderOptions options)
    {
        options.Validate();

        var session = new VideoDecoderSession(options);
        var sessionName = session.Name;
        // The session must exist before the check because the key is read from session.Name; on a
        // clash the new session is disposed so it is not left open.
        if (!_sessions.TryAdd(sessionName, session))
        {
            session.Dispose();
            throw new InvalidOperationException($"A decoder session named '{sessionName}' already exists.");
        }

        session.Stopped += HandleSessionStopped;
        return session;
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var session in _sessions.Values)
        {
            await session.StopAsync().ConfigureAwait(false);
            session.Dispose();
        }

        _sessions.Clear();
    }

    private void HandleSessionStopped(VideoDecoderSession session)
    {
        // Unsubscribing before removal leaves the stopped session with no handler that points back
        // to this manager.
        session.Stopped -= HandleSessionStopped;
        _sessions.TryRemove(session.Name, out _);
    }
}
