/*
 * Builds the PostgreSQL text of every statement the entity report storage runs against its
 * Timeline, Folder, Group, GroupList and GroupListItem tables. Each table name is the
 * constructor's prefix joined to a fixed suffix. Almost every statement is scoped to one report
 * through @ReportId. The caller binds the @-parameters, including those named in the optional
 * filter lists. A null filter list adds no condition. A non-null list becomes an "and Column in
 * (@a,@b)" clause, so it must be non-empty for the in-list to be valid SQL. The garbage collection
 * statements delegate to PostgreSqlReportDatabaseProviderHelper and delete in bounded batches.
 */
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.Sql;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

// ReSharper disable once CheckNamespace
namespace Shared.Storage.PostgreSql.Reporting;

/// <summary>
/// Holds no state beyond the table prefix, so one instance can serve any number of reports.
/// </summary>
public class PostgreSqlEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
{
    /// <summary>
    /// Prepended verbatim to every table name, so prefix "ar_" gives "ar_Timeline", "ar_Folder" and
    /// so on.
    /// </summary>
    readonly string _tablePrefix;

    /// <summary>
    /// Table descriptor for the group table, built from the same prefix as the SQL strings.
    /// </summary>
    public DbTable GroupTable { get; }

    public PostgreSqlEntityReportDatabaseProvider(string tablePrefix)
    {
        _tablePrefix = tablePrefix;
        GroupTable = ActivityReportTables.GroupTable(tablePrefix);
    }

    /// <summary>
    /// Returns every timeline row across all reports, with ReportId included so the caller can tell
    /// them apart.
    /// </summary>
    public string GetTimelinesSql()
    {
        return
            $"select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from {_tablePrefix}Timeline";
    }

    public string GetTimelineSql()
    {
        return
            $"select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from {_tablePrefix}Timeline where ReportId = @ReportId";
    }

    public string CreateTimelineSql()
    {
        return
            $"insert into {_tablePrefix}Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other) values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @EnvironmentId, @Other)";
    }

    /// <summary>
    /// TimelineKey and PublishKey are absent from the set list, so they keep the values written on
    /// insert.
    /// </summary>
    public string UpdateTimelineSql()
    {
        return
            $"update {_tablePrefix}Timeline set Name = @Name, SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion,   OwnerId = @OwnerId, EnvironmentId = @EnvironmentId, Other = @Other where ReportId = @ReportId";
    }

    /// <summary>
    /// Removes the report's timeline rows in one statement, unlike the folder and group statements,
    /// which delete in batches of at most 1000.
    /// </summary>
    public string CollectTimelineGarbageSql()
    {
        return $"delete from {_tablePrefix}Timeline where ReportId = @ReportId";
    }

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

    public string UpdateFolderSql()
    {
        return
            $"update {_tablePrefix}Folder set Key = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
            $"where ReportId = @ReportId and FolderId = @FolderId";
    }

    public string DeleteFolderSql()
    {
        return $"delete from {_tablePrefix}Folder where ReportId = @ReportId and FolderId = @FolderId";
    }

    public string CollectFolderGarbageSql()
    {
        return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}Folder", "FolderId");
    }

    public string GetGroupIdSql(int commonId)
    {
        return $"select GroupId from {_tablePrefix}Group where ReportId = @ReportId and CommonId = {commonId}";
    }

    /// <summary>
    /// Each non-null list adds its own in-clause, and the clauses are ANDed, so a row must match
    /// every filter supplied.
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

    /// <summary>
    /// Returns the report's groups that no activity row of the same report refers to. This
    /// statement names ar_group and ar_activity directly rather than building them from the prefix.
    /// </summary>
    public string GetUnreferencedGroupsSql()
    {
        return "select g.GroupId from ar_group g where g.reportid = @ReportId and not exists ( select 1 from ar_activity a where a.GroupId = g.GroupId and a.reportid = g.reportid);";
    }

    public string UpdateGroupSql()
    {
        return
            $"update {_tablePrefix}Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color, SkipColor = @SkipColor, Icon16 = @Icon16, Icon32 = @Icon32, FolderId = @FolderId, GroupType = @GroupType,IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence= @CurrentChangeSequence, CurrentChangeRandomValue= @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupId = @GroupId";
    }

    public string DeleteGroupSql()
    {
        return $"delete from {_tablePrefix}Group where ReportId = @ReportId and GroupId = @GroupId";
    }

    public string CollectGroupGarbageSql()
    {
        return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}Group", "GroupId");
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

    /// <summary>
    /// The subquery finds the lists that contain any of the given groups, and the outer query
    /// returns all items of those lists, including the items for other groups. groupIdParameters is
    /// not optional here and must be non-empty.
    /// </summary>
    public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
    {
        return $"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId in (select GroupListId from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))}))";
    }

    public string CreateGroupListSql()
    {
        return $"insert into {_tablePrefix}GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, Key, Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color, @IsBillable, @CommonId, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
    }

    public string UpdateGroupListSql()
    {
        return $"update {_tablePrefix}GroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, Key = @Key, Name = @Name, Color = @Color,IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and GroupListId = @GroupListId";
    }

    public string DeleteGroupListSql()
    {
        return $"delete from {_tablePrefix}GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
    }

    public string CreateGroupListItemSql()
    {
        return $"insert into {_tablePrefix}GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
    }

    public string DeleteGroupListItemsSql()
    {
        return $"delete from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId";
    }

    public string CollectGroupListGarbageSql()
    {
        return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}GroupList", "GroupListId");
    }

    public string CollectGroupListItemGarbageSql()
    {
        // Picks up to 1000 item rows and deletes every item whose GroupListId appears among them,
        // so one execution can remove more than 1000 rows when lists have many items.
        return PostgreSqlReportDatabaseProviderHelper.CollectTableGarbageSql($"{_tablePrefix}GroupListItem", "GroupListId");
    }

    /// <summary>
    /// Joins groups to their report's timeline and environment across all reports. DISTINCT ON with
    /// the ORDER BY keeps, for each commonid, the alphabetically first operating system. The ids
    /// are inlined as literals: [3,7] gives "in (3,7)". An empty array would yield "in ()".
    /// </summary>
    public string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds)
    {
        return
            $"SELECT DISTINCT ON (g.commonid) g.commonid,e.operatingsystem FROM {_tablePrefix}Group g JOIN {_tablePrefix}Timeline t ON t.reportid = g.reportid JOIN {_tablePrefix}Environment e ON e.environmentid = t.environmentid where commonid in (" +
            string.Join(',', commonGroupIds) + ") ORDER BY g.commonid, e.operatingsystem";
    }
}
