namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// The columns a timesheet can be grouped by. Stored and sent by name (parsed ignoring case).
/// </summary>
public enum ColumnType
{
    Tags,
    MainTag,
    Level2Tag,
    Level3Tag,
    Level4Tag,
    Notes,
    Day,
    Month,
    Year,
    User,
    Device,
    Billable,

    /// <summary>The whole tag combination of an activity, the same column as Tags.</summary>
    Activity = Tags,

    /// <summary>A single tag column, the same as the first-level tag.</summary>
    Tag = MainTag,
}
