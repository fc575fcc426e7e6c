namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// How <see cref="IGlobalAppSettingsUpdater.Delete"/> removes a key.
/// </summary>
[Flags]
public enum DeleteOptions
{
    None = 0,

    /// <summary>The key belongs to a plugin's own settings (no rule of its own).</summary>
    IncludeDynamicSettings = 16,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>.</summary>
    Dynamic = IncludeDynamicSettings,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>.</summary>
    Generic = IncludeDynamicSettings,

    /// <summary>Same as <see cref="IncludeDynamicSettings"/>.</summary>
    Cluster = IncludeDynamicSettings,
}
