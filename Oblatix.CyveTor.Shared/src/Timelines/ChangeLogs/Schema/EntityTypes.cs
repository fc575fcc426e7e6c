namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

/// <summary>
/// Entity type names used in change logs.
/// </summary>
public static class EntityTypes
{
    public const string Folder = "Folder";
    public const string Group = "Group";
    public const string GroupList = "GroupList";
    public const string Activity = "Activity";

    /// <summary>
    /// Tag timelines keep their tags as groups.
    /// </summary>
    public const string TagEntityType = Group;

    public static readonly string[] All = [Folder, Group, GroupList, Activity];
}
