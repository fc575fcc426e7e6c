/*
 * Builds SQL Server statement text for the entity-report tables Timeline, Folder, Group, GroupList
 * and GroupListItem, each named with the prefix given to the constructor. Every method only
 * returns a string; the caller binds the values, and each statement except the operating-system
 * query is scoped by @ReportId. Methods that take lists of parameter names turn each name into
 * @name inside an IN clause, and a null list drops that filter. Garbage collection of folders,
 * groups and group lists goes through MsSqlReportDatabaseProviderHelper, which deletes in batches,
 * while a report's Timeline row is removed in one statement.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared.Reporting.Sql;

namespace Shared.Storage.MsSql.Reporting
{
    public class MsSqlEntityReportDatabaseProvider : ISqlEntityReportDatabaseProvider
    {
        /// <summary>
        /// Spliced directly into the SQL text rather than bound as a parameter; for example, prefix
        /// "R1_" yields table names such as R1_Timeline and R1_Group.
        /// </summary>
        private readonly string _tablePrefix;

        /// <summary>
        /// Table description for the group table under the same prefix, built once in the
        /// constructor.
        /// </summary>
        public DbTable GroupTable { get; }

        public MsSqlEntityReportDatabaseProvider(string tablePrefix)
        {
            _tablePrefix = tablePrefix;
            GroupTable = ActivityReportTables.GroupTable(_tablePrefix);
        }

        public string GetTimelinesSql()
        {
            // Not filtered by report, so it returns every timeline row and includes ReportId to
            // tell them apart.
            return $"select ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from {_tablePrefix}Timeline";
        }

        public string GetTimelineSql()
        {
            // ReportId is left out of the selected columns because the caller already supplies it
            // as @ReportId.
            return $"select TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other from {_tablePrefix}Timeline where ReportId = @ReportId";
        }

        public string CreateTimelineSql()
        {
            return $"insert into {_tablePrefix}Timeline (ReportId, TimelineKey, PublishKey, Name, SchemaName, SchemaVersion, BaseSchemaName, BaseSchemaVersion, OwnerId, EnvironmentId, Other) " +
                   "values (@ReportId, @TimelineKey, @PublishKey, @Name, @SchemaName, @SchemaVersion, @BaseSchemaName, @BaseSchemaVersion,  @OwnerId, @EnvironmentId, @Other)";
        }

        public string UpdateTimelineSql()
        {
            // TimelineKey and PublishKey are not in the set list, so they keep the values written
            // by CreateTimelineSql.
            return $"update {_tablePrefix}Timeline set Name = @Name, " +
                   "SchemaName = @SchemaName, SchemaVersion = @SchemaVersion, BaseSchemaName = @BaseSchemaName, BaseSchemaVersion = @BaseSchemaVersion, " +
                   "  OwnerId = @OwnerId, EnvironmentId = @EnvironmentId, " +
                   $"Other = @Other where ReportId = @ReportId";
        }

        public string CollectTimelineGarbageSql()
        {
            // Deletes the report's timeline rows in one statement, unlike the batched garbage
            // deletes used for the other tables.
            return $"delete from {_tablePrefix}Timeline where ReportId = @ReportId";
        }

        public string GetFoldersSql(IEnumerable<string> folderIdParameters)
        {
            // For example, ["f0", "f1"] gives " and FolderId in (@f0,@f1)". An empty list still
            // emits the IN clause with nothing inside, so only null removes the filter.
            var foldersCondition = folderIdParameters == null ? string.Empty :
                $" and FolderId in ({string.Join(",", folderIdParameters.Select(p => "@" + p))})";
            // Key is bracketed because it is a reserved word in T-SQL.
            return $"select FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}Folder " +
                   $"where ReportId = @ReportId{foldersCondition}";
        }

        public string CreateFolderSql()
        {
            return $"insert into {_tablePrefix}Folder(ReportId, FolderId, [Key], Name, Color, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) " +
                   "values (@ReportId, @FolderId, @Key, @Name, @Color, @SourceId, @CurrentChangeSequence,@CurrentChangeRandomValue, @Other)";
        }
        
        public string UpdateFolderSql()
        {
            // ReportId and FolderId are only used to find the row and are never changed by the
            // update.
            return $"update {_tablePrefix}Folder set [Key] = @Key, Name = @Name, Color = @Color, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                   $"where ReportId = @ReportId and FolderId = @FolderId";
        }

        public string DeleteFolderSql()
        {
            return $"delete from {_tablePrefix}Folder where ReportId = @ReportId and FolderId = @FolderId";
        }

        public string CollectFolderGarbageSql()
        {
            // Each run removes at most the rows matching 1000 selected FolderId values, so
            // clearing a larger report takes repeated calls.
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Folder", "FolderId");
        }

        public string GetGroupIdSql(int commonId)
        {
            // commonId goes into the text as a literal number, not a parameter, so the statement
            // text differs for each value.
            return $"select GroupId from {_tablePrefix}Group where ReportId = @ReportId and CommonId = {commonId}";
        }

        public string GetGroupsSql(IEnumerable<string> groupIdParameters, IEnumerable<string> groupKeyHashParameters,
            IEnumerable<string> folderIdParameters)
        {
            // The three optional filters are combined with AND. For example, group ids ["g0"] plus
            // folder ids ["f0"] give " and GroupId in (@g0) and FolderId in (@f0)", with no
            // KeyHash condition.
            var groupsCondition = groupIdParameters == null ? string.Empty :
                $" and GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))})";
            var groupKeyHashCondition = groupKeyHashParameters == null ? string.Empty :
                $" and KeyHash in ({string.Join(",", groupKeyHashParameters.Select(p => "@" + p))})";
            var foldersCondition = folderIdParameters == null ? string.Empty :
                $" and FolderId in ({string.Join(",", folderIdParameters.Select(p => "@" + p))})";
            
            return $"select GroupId, ReportGroupType, KeyHash, [Key], Name, Color, SkipColor, Icon16, Icon32, FolderId, GroupType, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other " +
                   $"from {_tablePrefix}Group " +
                   $"where ReportId = @ReportId{groupsCondition}{groupKeyHashCondition}{foldersCondition}";
        }
        
        public string GetUnreferencedGroupsSql()
        {
            // Returns ids of the report's groups that no Activity row of the same report refers
            // to; the Activity table uses the same prefix.
            return $"select g.GroupId from {_tablePrefix}Group g where g.reportid = @ReportId and not exists ( select 1 from {_tablePrefix}Activity a where a.GroupId = g.GroupId and a.reportid = g.reportid);";
        }

        public string UpdateGroupSql()
        {
            return $"update {_tablePrefix}Group set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, SkipColor = @SkipColor, Icon16 = @Icon16, Icon32 = @Icon32, " +
                   "FolderId = @FolderId, GroupType = @GroupType,IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                   $"where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string DeleteGroupSql()
        {
            return $"delete from {_tablePrefix}Group where ReportId = @ReportId and GroupId = @GroupId";
        }

        public string CollectGroupGarbageSql()
        {
            // Same batching as the folder delete, with up to 1000 GroupId values per run.
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "Group", "GroupId");
        }

        public string GetGroupListIdSql(int commonId)
        {
            // As in GetGroupIdSql, commonId is written into the text as a number.
            return $"select GroupListId from {_tablePrefix}GroupList where ReportId = @ReportId and CommonId = {commonId}";
        }

        public string GetGroupListsSql(IEnumerable<string> groupListIdParameters, IEnumerable<string> keyHashParameters)
        {
            var groupListsCondition = groupListIdParameters == null ? string.Empty :
                $" and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";
            var keyHashCondition = keyHashParameters == null ? string.Empty :
                $" and KeyHash in ({string.Join(",", keyHashParameters.Select(p => "@" + p))})";
            
            // The group-list columns match the group columns except for SkipColor, icons, FolderId
            // and GroupType.
            return $"select GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other from {_tablePrefix}GroupList " +
                   $"where ReportId = @ReportId{groupListsCondition}{keyHashCondition}";
        }

        public string GetGroupListItemsSql(IEnumerable<string> groupListIdParameters)
        {
            var groupListsCondition = groupListIdParameters == null ? string.Empty :
                $" and GroupListId in ({string.Join(",", groupListIdParameters.Select(p => "@" + p))})";

            return $"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem " +
                   $"where ReportId = @ReportId{groupListsCondition}";
        }

        /// <summary>
        /// Unlike the other list methods, there is no null check, so groupIdParameters is always
        /// expanded into the IN clause.
        /// </summary>
        public string GetGroupListItemsForGroupListsContainingGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            // The subquery finds every list that contains any of the given groups, and the outer
            // query returns all items of those lists. For example, a list holding groups A and B
            // is returned in full when only A was asked for.
            return
                $"select GroupListId, GroupId, DisplayOrder from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId in " +
                $"(select GroupListId from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupId in ({string.Join(",", groupIdParameters.Select(p => "@" + p))}))";
        }

        public string CreateGroupListSql()
        {
            return $"insert into {_tablePrefix}GroupList(ReportId, GroupListId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable, CommonId, SourceId, CurrentChangeSequence,CurrentChangeRandomValue, Other) " +
                   "values (@ReportId, @GroupListId, @ReportGroupType, @KeyHash, @Key, @Name, @Color,@IsBillable, @CommonId, @SourceId, @CurrentChangeSequence, @CurrentChangeRandomValue, @Other)";
        }

        public string UpdateGroupListSql()
        {
            return $"update {_tablePrefix}GroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, IsBillable = @IsBillable, CommonId = @CommonId, SourceId = @SourceId, CurrentChangeSequence = @CurrentChangeSequence, CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other " +
                   $"where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string DeleteGroupListSql()
        {
            return $"delete from {_tablePrefix}GroupList where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string CreateGroupListItemSql()
        {
            return $"insert into {_tablePrefix}GroupListItem(ReportId, GroupListId, GroupId, DisplayOrder) " +
                   "values (@ReportId, @GroupListId, @GroupId, @DisplayOrder)";
        }

        public string DeleteGroupListItemsSql()
        {
            // Removes every item of one list at once; this class offers no item update, so
            // replacing a list's items goes through this delete and then CreateGroupListItemSql
            // per item.
            return $"delete from {_tablePrefix}GroupListItem where ReportId = @ReportId and GroupListId = @GroupListId";
        }

        public string CollectGroupListGarbageSql()
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupList", "GroupListId");
        }

        public string CollectGroupListItemGarbageSql()
        {
            // The 1000-row cap applies to the selected GroupListId values, which repeat once per
            // item. Because the delete matches every item of those lists, one run can remove more
            // than 1000 rows.
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(_tablePrefix + "GroupListItem", "GroupListId");
        }

        public string GetCommonGroupsOperatingSystemSql(int[] commonGroupIds)
        {
            // For each common id, it joins its groups to their report's timeline and environment
            // and keeps the operating system that sorts first. For example, id 7 seen in reports
            // with systems "B" and "A" yields (7, "A"). This query is not limited to one report,
            // and ids with no match are absent from the result. The ids are joined as literals, so
            // an empty array produces "IN ()".
            return @$"WITH RankedData AS (
    SELECT
        g.commonid,
        e.operatingsystem,
        ROW_NUMBER() OVER (PARTITION BY g.commonid ORDER BY e.operatingsystem) AS rn
    FROM
        {_tablePrefix}Group g
    JOIN
        {_tablePrefix}Timeline t ON t.reportid = g.reportid
    JOIN
        {_tablePrefix}Environment e ON e.environmentid = t.environmentid
    WHERE
        g.commonid IN ({string.Join(',', commonGroupIds)})
)
SELECT
    commonid,
    operatingsystem
FROM RankedData
WHERE rn = 1;
";
        }
    }
}
