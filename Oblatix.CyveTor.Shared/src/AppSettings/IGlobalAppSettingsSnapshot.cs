namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings as they stood when the snapshot was taken, for the snapshot's scopes: the defaults,
/// then the read-only sources, then the stored global settings, then each scope's settings.
/// </summary>
public interface IGlobalAppSettingsSnapshot
{
    /// <summary>
    /// The scopes above the global settings (empty for the global settings).
    /// </summary>
    IReadOnlyList<SettingsScope> Scopes { get; }

    /// <summary>
    /// The value at the dotted path, or default(T) when it is missing or null.
    /// </summary>
    T Get<T>(string path);

    /// <summary>
    /// The value at the dotted path as text (objects as JSON), or null.
    /// </summary>
    string? Get(string path);

    /// <summary>
    /// The array at the dotted path, or an empty array when it is missing or null.
    /// </summary>
    T[] GetArray<T>(string path);

    /// <summary>
    /// Whether the key can be written through an updater (a writable source is set).
    /// </summary>
    bool CanUpdate(string path);

    /// <summary>
    /// All the settings of this snapshot as one tree.
    /// </summary>
    DynamicSettings GetDynamicSettings();
}
