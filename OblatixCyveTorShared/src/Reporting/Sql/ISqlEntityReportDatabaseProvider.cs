using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Reporting.Sql;

/// <summary>
/// The SQL of one database kind for the entity report tables (Timeline, Folder, Group, GroupList,
/// GroupListItem), all under one table prefix.
/// </summary>
public interface ISqlEntityReportDatabaseProvider
{
    DbTable GroupTable { get; }
    string GetTimelinesSql();
    string GetTimelineSql();
    string CreateTimelineSql();
    string UpdateTimelineSql();
    string CollectTimelineGarbageSql();
    string GetFoldersSql(IEnumerable<string>? folderIdParameters);
    string CreateFolderSql();
    string UpdateFolderSql();
    string DeleteFolderSql();
    string CollectFolderGarbageSql();
    string GetGroupIdSql(int commonId);
    string GetGroupsSql( IEnumerable<string>? groupIdParameters, IEnumerable<string>? groupKeyHashParameters, IEnumerable<string>? folderIdParameters );
    string GetUnreferencedGroupsSql();
    string UpdateGroupSql();
    string DeleteGroupSql();
    string CollectGroupGarbageSql();
    string GetGroupListIdSql(int commonId);
    string GetGroupListsSql( IEnumerable<string>? groupListIdParameters, IEnumerable<string>? keyHashParameters );
    string GetGroupListItemsSql(IEnumerable<string>? groupListIdParameters);
    string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters);
    string CreateGroupListSql();
    string UpdateGroupListSql();
    string DeleteGroupListSql();
    string CreateGroupListItemSql();
    string DeleteGroupListItemsSql();
    string CollectGroupListGarbageSql();
    string CollectGroupListItemGarbageSql();
    string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds);
}
