namespace Oblatix.CyveTor.Shared.ExportSettings;

/// <summary>
/// Shared read-only sets.
/// </summary>
public static class ReadOnlySet<T>
{
    /// <summary>
    /// The empty set (one instance for all callers).
    /// </summary>
    public static IReadOnlySet<T> Empty { get; } = System.Collections.ObjectModel.ReadOnlySet<T>.Empty;
}
