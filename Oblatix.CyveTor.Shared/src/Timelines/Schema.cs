namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// Short access to the change log schema names, as <c>Schema.EntityTypes.Activity</c>.
/// </summary>
public static class Schema
{
    public static class EntityTypes
    {
        public const string Folder = ChangeLogs.Schema.EntityTypes.Folder;
        public const string Group = ChangeLogs.Schema.EntityTypes.Group;
        public const string GroupList = ChangeLogs.Schema.EntityTypes.GroupList;
        public const string Activity = ChangeLogs.Schema.EntityTypes.Activity;
    }
}
