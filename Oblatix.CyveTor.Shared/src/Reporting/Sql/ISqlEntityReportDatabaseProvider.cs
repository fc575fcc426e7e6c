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
    string CreateTimelineSql();
    string UpdateTimelineSql();
    string GetFoldersSql(IEnumerable<string>? folderIdParameters);
    string CreateFolderSql();
    string GetGroupIdSql(int commonId);
    string GetGroupsSql( IEnumerable<string>? groupIdParameters, IEnumerable<string>? groupKeyHashParameters, IEnumerable<string>? folderIdParameters );
    string GetGroupListIdSql(int commonId);
    string GetGroupListsSql( IEnumerable<string>? groupListIdParameters, IEnumerable<string>? keyHashParameters );
    string GetGroupListItemsSql(IEnumerable<string>? groupListIdParameters);
    string CreateGroupListSql();
    string CreateGroupListItemSql();
    string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds);
}
