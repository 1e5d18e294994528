/*
 * Carries the possibly null snapshot that IRuntimeDataProvider's SnapshotUpdated event hands to
 * its handlers.
 */
namespace Fenvalix.RuntimeData.Abstractions;

public sealed class RuntimeDataChangedEventArgs : EventArgs
{
    public RuntimeDataChangedEventArgs(RuntimeDataSnapshot? snapshot)
    {
        Snapshot = snapshot;
    }

    public RuntimeDataSnapshot? Snapshot { get; }
}
