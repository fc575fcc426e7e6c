namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// How activities are read: an optional filter applied to each activity (after its groups are
/// filled in), whether names of built-in groups are translated, and whether the gaps between
/// activities are returned as well. NoFill returns recorded activities only.
/// </summary>
public record GetActivitiesOptions(Func<ActivityReportActivity, bool>? Filter = null, bool Translate = true, bool FillGaps = false)
{
    public static readonly GetActivitiesOptions Default = new();

    public sealed record NoFill : GetActivitiesOptions
    {
        public NoFill(Func<ActivityReportActivity, bool>? filter = null) : base(filter, true, false)
        {
        }
    }
}

/// <summary>
/// How a batch of activities with their groups, group lists and folders is read.
/// </summary>
public record CreateActivityBatchOptions(bool Translate = true)
{
    public static readonly CreateActivityBatchOptions Default = new();
}

/// <summary>
/// How changed activities are read: translation of built-in names and the most activities
/// returned.
/// </summary>
public record GetUpdatesOptions(bool Translate = true, int MaxCount = int.MaxValue)
{
    public static readonly GetUpdatesOptions Default = new();
}
