using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.Sql;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.Sqlite.Reporting;

/// <summary>
/// Builds report SQL for timelines, folders, groups and group lists. Every table name is the
/// constructor prefix followed by an entity name.
/// </summary>
public class SqliteEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
{
    readonly string _tablePrefix;

    public DbTable GroupTable { get; }

    public SqliteEntityReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
        GroupTable = ActivityReportTables.GroupTable(tablePrefix);
    }

    public string GetTimelinesSql()
    {
        return
            $"select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from {_tablePrefix}Timeline";
    }

    public string CreateTimelineSql()
    {
        return
            $"insert into {_tablePrefix}Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other) values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @EnvironmentId, @Other)";
    }

    public string UpdateTimelineSql()
    {
        return
            $"update {_tablePrefix}Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion,   OwnerId = @OwnerId, EnvironmentId = @EnvironmentId, Other = @Other where ReportId = @ReportId";
    }

    /// <summary>
    /// A null list drops the folder filter, returning every folder of the report. An empty list
    /// gives "in ()", which is invalid.
    /// </summary>
    public string GetFoldersSql(IEnumerable<string>? folderIdParameters)
    {
        var folderIdCondition = folderIdParameters == null
            ? string.Empty
            : " and FolderId in (" + string.Join(",", folderIdParameters.Select(p => "@" + p)) + ")";
        return $"select FolderId, Key, Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}Folder " +
               $"where ReportId = @ReportId{folderIdCondition}";
    }

    public string CreateFolderSql()
    {
        return $"insert into {_tablePrefix}Folder(ReportId, FolderId, Key, Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
    }

    /// <summary>
    /// commonId is formatted straight into the text as an integer rather than bound as a parameter.
    /// </summary>
    public string GetGroupIdSql(int commonId)
    {
        return $"select GroupId from {_tablePrefix}Group where ReportId = @ReportId and CommonId = {commonId}";
    }

    /// <summary>
    /// Each non-null list adds its own "and ... in" filter, so passing several lists intersects
    /// them. Null lists add nothing.
    /// </summary>
    public string GetGroupsSql(
        IEnumerable<string>? groupIdParameters,
        IEnumerable<string>? groupKeyHashParameters,
        IEnumerable<string>? folderIdParameters
    )
    {
        var groupIdCondition = groupIdParameters == null
            ? string.Empty
            : " and GroupId in (" + string.Join(",", groupIdParameters.Select(p => "@" + p)) + ")";
        var groupKeyHashCondition = groupKeyHashParameters == null
            ? string.Empty
            : " and KeyHash in (" + string.Join(",", groupKeyHashParameters.Select(p => "@" + p)) + ")";
        var folderIdCondition = folderIdParameters == null
            ? string.Empty
            : " and FolderId in (" + string.Join(",", folderIdParameters.Select(p => "@" + p)) + ")";
        return
            $"select GroupId, ReportGroupType, KeyHash, Key, Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, Isbillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}Group where ReportId = @ReportId{groupIdCondition}{groupKeyHashCondition}{folderIdCondition}";
    }

    public string GetGroupListIdSql(int commonId)
    {
        return $"select GroupListId from {_tablePrefix}GroupList where ReportId = @ReportId and CommonId = {commonId}";
    }

    public string GetGroupListsSql(
        IEnumerable<string>? groupListIdParameters,
        IEnumerable<string>? keyHashParameters
    )
    {
        var groupListIdCondition = groupListIdParameters == null
            ? string.Empty
            : " and GroupListId in (" + string.Join(",", groupListIdParameters.Select(p => "@" + p)) + ")";
        var keyHashCondition = keyHashParameters == null
            ? string.Empty
            : " and KeyHash in (" + string.Join(",", keyHashParameters.Select(p => "@" + p)) + ")";
        return
            $"select GroupListId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other from {_tablePrefix}GroupList where ReportId = @ReportId{groupListIdCondition}{keyHashCondition}";
    }

    public string GetGroupListItemsSql(IEnumerable<string>? groupListIdParameters)
    {
        var groupListIdCondition = groupListIdParameters == null
            ? string.Empty
            : " and GroupListId in (" + string.Join(",", groupListIdParameters.Select(p => "@" + p)) + ")";
        return $"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem " +
               $"where ReportId = @ReportId{groupListIdCondition}";
    }

    public string CreateGroupListSql()
    {
        return $"insert into {_tablePrefix}GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @IsBillable, @CommonId, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
    }

    public string CreateGroupListItemSql()
    {
        return $"insert into {_tablePrefix}GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
    }

    /// <summary>
    /// One row per commonid, with the operatingsystem that sorts first. The ids are formatted in
    /// as integers, and an empty array yields "in ()".
    /// </summary>
    public string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds)
    {
        return
            $"SELECT g.commonid, min(e.operatingsystem) FROM {_tablePrefix}Group g JOIN {_tablePrefix}Timeline t ON t.reportid = g.reportid JOIN {_tablePrefix}Environment e ON e.environmentid = t.environmentid where commonid in (" +
            string.Join(',', commonGroupIds) + ") GROUP BY g.commonid ORDER BY g.commonid";
    }
}
