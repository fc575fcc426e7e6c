using Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// Reads report activities of local timelines for auto tags: the group is the activity's group (or
/// its tag combination), the name its own name, the tracked properties its other text values.
/// Report activities carry no folder name.
/// </summary>
public class AutoTagActivityReportActivityReader : IAutoTagActivityReader<ActivityReportActivity>
{
    public static readonly AutoTagActivityReportActivityReader Instance = new();

    public string DisplayName(ActivityReportActivity activity) => activity.Name ?? activity.Group?.Name ?? activity.GroupList?.Name ?? string.Empty;

    public string? Notes(ActivityReportActivity activity) => activity.Notes;

    public string GroupKey(ActivityReportActivity activity) => activity.Group?.Key ?? activity.GroupList?.Key ?? string.Empty;

    public string GroupDisplayName(ActivityReportActivity activity) => activity.Group?.Name ?? activity.GroupList?.Name ?? GroupKey(activity);

    public string? FolderName(ActivityReportActivity activity) => null;

    public bool IsBillable(ActivityReportActivity activity) => activity.IsBillable ?? false;

    public DateTimeOffset StartTime(ActivityReportActivity activity) => activity.StartTime;

    public DateTimeOffset EndTime(ActivityReportActivity activity) => activity.EndTime;

    public string? Color(ActivityReportActivity activity) => activity.GroupList?.Color ?? activity.Group?.Color;

    public string TimelineKey(ActivityReportActivity activity) => activity.TimelineKey;

    public TrackedPropertiesDisplay TrackedPropertiesDisplay(ActivityReportActivity activity) =>
        Activities.Display.TrackedProperties.TrackedPropertiesDisplay.FromValues(activity.Other);
}
