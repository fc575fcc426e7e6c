using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Screenshots.Settings;

/// <summary>
/// The server's screenshot settings, kept under "screenshots.*": whether clients may upload
/// screenshots, the storage folder (null: the default folder), how many days they are kept (null:
/// for ever), how many days back the web app shows them (null: no limit) and whether an
/// administrator has set them.
/// </summary>
public sealed class ScreenshotsSettings
{
    public ScreenshotsSettings(bool enabled, string? dir, int? keepDays, int? maximumDisplayedDaysInAge, bool configured)
    {
        Enabled = enabled;
        Dir = dir;
        KeepDays = keepDays;
        MaximumDisplayedDaysInAge = maximumDisplayedDaysInAge;
        Configured = configured;
    }

    public bool Enabled { get; }

    public string? Dir { get; }

    public int? KeepDays { get; }

    public int? MaximumDisplayedDaysInAge { get; }

    public bool Configured { get; }
}

public static class ScreenshotsSettingsExtensions
{
    public const string EnabledKey = "screenshots.enabled";
    public const string DirKey = "screenshots.dir";
    public const string KeepDaysKey = "screenshots.keepDays";
    public const string MaximumDisplayedDaysInAgeKey = "screenshots.maximumDisplayedDaysInAge";
    public const string ConfiguredKey = "screenshots.configured";
    public const string StorageProviderKey = "screenshots.storageProvider";

    /// <summary>
    /// Screenshots are enabled unless "screenshots.enabled" is false.
    /// </summary>
    public static ScreenshotsSettings GetScreenshotsSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        new(
            snapshot.Get<bool?>(EnabledKey) ?? true,
            snapshot.Get<string?>(DirKey) is { Length: > 0 } dir ? dir : null,
            snapshot.Get<int?>(KeepDaysKey),
            snapshot.Get<int?>(MaximumDisplayedDaysInAgeKey),
            snapshot.Get<bool?>(ConfiguredKey) ?? false);

    public static void SetScreenshotsSettings(this IGlobalAppSettingsUpdater updater, ScreenshotsSettings settings)
    {
        updater.Update(EnabledKey, settings.Enabled);
        updater.Update(DirKey, settings.Dir);
        updater.Update(KeepDaysKey, settings.KeepDays);
        updater.Update(MaximumDisplayedDaysInAgeKey, settings.MaximumDisplayedDaysInAge);
        updater.Update(ConfiguredKey, settings.Configured);
    }

    /// <summary>
    /// The name of the screenshot storage ("screenshots.storageProvider"), or null for the default
    /// one.
    /// </summary>
    public static string? GetScreenshotStorageProviderName(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>(StorageProviderKey) is { Length: > 0 } name ? name : null;
}
