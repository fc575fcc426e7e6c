namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// How <see cref="IGlobalAppSettingsUpdater.Update"/> writes a value.
/// </summary>
[Flags]
public enum UpdateOptions
{
    /// <summary>The value replaces what the key held.</summary>
    None = 0,

    /// <summary>An object value is merged into the object the key holds, key by key.</summary>
    Merge = 1,

    /// <summary>The value is written only when the key holds nothing (missing, null or "").</summary>
    UpdateEmptyOnly = 2,

    /// <summary>
    /// The value replaces the whole key, so fields that the value does not know are not kept.
    /// </summary>
    RejectUnknown = 4,

    /// <summary>Every path segment must be a plain name (letters, digits, '_' or '-').</summary>
    ThrowIfUnsafeJsonPathsUsed = 8,

    /// <summary>The key belongs to a plugin's own settings (no rule of its own).</summary>
    IncludeDynamicSettings = 16,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>.</summary>
    Dynamic = IncludeDynamicSettings,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>.</summary>
    Generic = IncludeDynamicSettings,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>: the value is shared by every server.</summary>
    Cluster = IncludeDynamicSettings,
}
