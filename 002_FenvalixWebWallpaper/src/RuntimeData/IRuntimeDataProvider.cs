namespace Fenvalix.RuntimeData.Abstractions;

/// <summary>
/// Supplies runtime data such as the audio spectrum and the playing media; the caller hands it in
/// through the session options.
/// </summary>
public interface IRuntimeDataProvider
{
    event EventHandler<RuntimeDataChangedEventArgs>? SnapshotUpdated;

    RuntimeDataSnapshot GetSnapshot();
}
