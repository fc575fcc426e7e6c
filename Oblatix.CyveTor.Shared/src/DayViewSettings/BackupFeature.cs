namespace Oblatix.CyveTor.Shared.DayViewSettings;

/// <summary>
/// What a backup takes.
/// </summary>
public enum BackupFeature
{
    CoreDatabase,
    ReportsDatabase,
    Screenshots,
}
