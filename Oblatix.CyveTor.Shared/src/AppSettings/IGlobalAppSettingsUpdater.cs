namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Writes the settings of one scope (the last of its scopes, or the global scope). Reads see the
/// pending changes; nothing is stored until <see cref="CommitAsync"/>, and disposing without a
/// commit drops the changes.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
    /// <summary>
    /// The scope whose settings this updater writes.
    /// </summary>
    SettingsScope TargetScope { get; }

    void Update(string path, object? value, UpdateOptions options = UpdateOptions.None);

    void Delete(string path, DeleteOptions options = DeleteOptions.None);

    /// <summary>
    /// Merges a JSON object into the scope's settings (objects key by key, other values replaced).
    /// </summary>
    void Merge(string json);

    /// <summary>
    /// The root keys stored in the target scope itself (with the pending changes).
    /// </summary>
    IReadOnlyList<string> GetAllRootKeys();

    /// <summary>
    /// Stores the changes on top of the scope's current stored settings, then tells the
    /// subscribers of <see cref="GlobalAppSettings"/>.
    /// </summary>
    Task CommitAsync(CancellationToken cancellationToken = default);
}
