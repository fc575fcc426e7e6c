namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Activities with the groups, group lists and folders they use, each by id.
/// </summary>
public class ActivityReaderResult
{
    public Dictionary<int, ActivityReportActivity> Activities { get; init; } = new();
    public Dictionary<int, ReportGroup> Groups { get; init; } = new();
    public Dictionary<int, ReportGroupList> GroupLists { get; init; } = new();
    public Dictionary<int, ReportFolder> Folders { get; init; } = new();

    public void Add(ActivityReportActivity activity)
    {
        Activities[activity.ActivityId] = activity;
        if (activity.Group != null)
            Groups[activity.Group.GroupId] = activity.Group;
        if (activity.GroupList != null)
        {
            GroupLists[activity.GroupList.GroupListId] = activity.GroupList;
            foreach (var group in activity.GroupList.Groups)
                Groups[group.GroupId] = group;
        }
    }
}

/// <summary>
/// Activities changed since a change: the created or updated ones with their groups and group
/// lists, and the ids of deleted ones.
/// </summary>
public class ActivityUpdateResult
{
    public Dictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; init; } = new();
    public Dictionary<int, ReportGroup> CreatedOrUpdatedGroups { get; init; } = new();
    public Dictionary<int, ReportGroupList> CreatedOrUpdatedGroupLists { get; init; } = new();
    public Dictionary<int, ReportFolder> CreatedOrUpdatedFolders { get; init; } = new();
    public HashSet<int> DeletedActivityIds { get; init; } = new();
    public HashSet<int> DeletedGroupIds { get; init; } = new();
    public HashSet<int> DeletedGroupListIds { get; init; } = new();
    public HashSet<int> DeletedFolderIds { get; init; } = new();
    public RandomSequence? LastChangeId { get; set; }
}

/// <summary>
/// What saving a tag activity gave: the timeline after the change and the activities afterwards.
/// </summary>
public record SaveTagActivityResult(Timelines.Timeline UpdatedTimeline, ActivityReaderResult ActivitiesAfterUpdate);
