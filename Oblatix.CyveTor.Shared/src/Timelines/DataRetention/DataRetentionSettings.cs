using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Timelines.DataRetention;

/// <summary>
/// A length of time counted in whole months, e.g. 12 months.
/// </summary>
public record DateOnlyPeriod(int Months)
{
    public static DateOnlyPeriod FromMonths(int months) =>
        months < 1 ? throw new ArgumentOutOfRangeException(nameof(months), "A period lasts at least one month.") : new(months);

    /// <summary>
    /// The date this period before the given one, e.g. 3 months before 2024-05-31 is 2024-02-29.
    /// </summary>
    public DateOnly Before(DateOnly date) => date.AddMonths(-Months);
}

/// <summary>
/// Whether timeline activities older than a period are deleted, and the period. Kept in the
/// setting "timelines.dataRetention".
/// </summary>
public record DataRetentionSettings(bool? Enabled, DateOnlyPeriod? RetentionPeriod)
{
    public const string SettingsKey = "timelines.dataRetention";

    public static readonly DataRetentionSettings Default = new(false, null);
}

public static class DataRetentionSettingsExtensions
{
    public static DataRetentionSettings GetTimelineDataRetentionSettings(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DataRetentionSettings>(DataRetentionSettings.SettingsKey) ?? DataRetentionSettings.Default;

    public static void SetTimelineDataRetentionSettings(this IGlobalAppSettingsUpdater updater, DataRetentionSettings settings) =>
        updater.Update(DataRetentionSettings.SettingsKey, settings);
}
