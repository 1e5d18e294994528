namespace Fenvalix.RuntimeData.Abstractions;

/// <summary>
/// One reading of runtime data by key; a later timestamp marks newer data.
/// </summary>
public sealed class RuntimeDataSnapshot
{
    public static RuntimeDataSnapshot Empty { get; } = new()
    {
        Timestamp = DateTimeOffset.MinValue,
        Values = new Dictionary<string, object?>()
    };

    public required DateTimeOffset Timestamp { get; init; }

    public required IReadOnlyDictionary<string, object?> Values { get; init; }
}
