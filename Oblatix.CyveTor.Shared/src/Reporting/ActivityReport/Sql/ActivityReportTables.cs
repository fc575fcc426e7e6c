using Oblatix.CyveTor.Shared.Databases;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// Names and bulk-insert column lists of the activity report tables. Every name starts with the
/// table prefix ("Ar_").
/// </summary>
public static class ActivityReportTables
{
    /// <summary>The report group types that have group-time tables, with the name part of their tables.</summary>
    public static readonly IReadOnlyDictionary<ReportGroupType, string> GroupTimeTableNames = new Dictionary<ReportGroupType, string>
    {
        [ReportGroupType.Application] = "Application",
        [ReportGroupType.Document] = "Document",
        [ReportGroupType.Web] = "Web",
        [ReportGroupType.File] = "File",
        [ReportGroupType.Tag] = "Tag",
        [ReportGroupType.Tags] = "TagList",
        [ReportGroupType.TagCombination] = "TagCombination",
        [ReportGroupType.Project] = "Project",
        [ReportGroupType.TimeCategory] = "TimeCategory",
        [ReportGroupType.Category] = "Category",
        [ReportGroupType.ComputerUsage] = "ComputerUsage",
        [ReportGroupType.ActiveComputerUsage] = "ActiveComputerUsage",
        [ReportGroupType.User] = "User",
        [ReportGroupType.Team] = "Team",
        [ReportGroupType.Application0000Shift] = "Application0000Shift",
        [ReportGroupType.Document0000Shift] = "Document0000Shift",
    };

    public static string GetActivityTimeTableName(string tablePrefix) => tablePrefix + "ActivityByHour";

    /// <summary>
    /// For example "Ar_ApplicationByDay" or "Ar_TagListByYear".
    /// </summary>
    public static string GetGroupTimeTableName(string tablePrefix, ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
    {
        if (!GroupTimeTableNames.TryGetValue((ReportGroupType)reportGroupType, out var name))
            throw new ArgumentOutOfRangeException(nameof(reportGroupType), reportGroupType, "The report group type has no time table.");
        return $"{tablePrefix}{name}By{timeGrouping}";
    }

    public static DbTable ActivityTable(string tablePrefix) => DbTable.Create(tablePrefix + "Activity",
        DbColumn.Create<int>("ReportId"),
        DbColumn.Create<int>("ActivityId"),
        DbColumn.Create<string>("Name"),
        DbColumn.Create<int?>("GroupId"),
        DbColumn.Create<int?>("CommonGroupId"),
        DbColumn.Create<int?>("GroupListId"),
        DbColumn.Create<int?>("CommonGroupListId"),
        DbColumn.Create<bool?>("IsActive"),
        DbColumn.Create<bool>("IsBillable"),
        DbColumn.Create<DateTime>("StartLocalTime"),
        DbColumn.Create<DateTime>("StartUtcTime"),
        DbColumn.Create<DateTime>("EndLocalTime"),
        DbColumn.Create<DateTime>("EndUtcTime"),
        DbColumn.Create<string>("Notes"),
        DbColumn.Create<int?>("RelatedActivityId"),
        DbColumn.Create<string>("SourceId"),
        DbColumn.Create<long?>("CurrentChangeSequence"),
        DbColumn.Create<int?>("CurrentChangeRandomValue"),
        DbColumn.Create<string>("Other"));

    public static DbTable ActivityTimeTable(string tablePrefix) => DbTable.Create(GetActivityTimeTableName(tablePrefix),
        DbColumn.Create<int>("ReportId"),
        DbColumn.Create<DateTime>("Hour"),
        DbColumn.Create<int>("ActivityId"));

    public static DbTable TimelineSummaryTable(string tablePrefix) => DbTable.Create(tablePrefix + "TimelineSummary",
        DbColumn.Create<int>("ReportId"),
        DbColumn.Create<int?>("StartActivityId"),
        DbColumn.Create<DateTime?>("StartLocalTime"),
        DbColumn.Create<DateTime?>("StartUtcTime"),
        DbColumn.Create<int?>("EndActivityId"),
        DbColumn.Create<DateTime?>("EndLocalTime"),
        DbColumn.Create<DateTime?>("EndUtcTime"),
        DbColumn.Create<int?>("ActiveStartActivityId"),
        DbColumn.Create<DateTime?>("ActiveStartLocalTime"),
        DbColumn.Create<DateTime?>("ActiveStartUtcTime"),
        DbColumn.Create<int?>("ActiveEndActivityId"),
        DbColumn.Create<DateTime?>("ActiveEndLocalTime"),
        DbColumn.Create<DateTime?>("ActiveEndUtcTime"));

    public static DbTable CommonGroupTable(string tablePrefix) => DbTable.Create(tablePrefix + "CommonGroup",
        DbColumn.Create<int>("CommonId"),
        DbColumn.Create<byte>("ReportGroupType"),
        DbColumn.Create<string>("KeyHash"),
        DbColumn.Create<string>("Key"),
        DbColumn.Create<string>("UpperKey"),
        DbColumn.Create<string>("Name"),
        DbColumn.Create<string>("Color"),
        DbColumn.Create<string>("GroupType"),
        DbColumn.Create<byte[]>("Icon16"),
        DbColumn.Create<byte[]>("Icon32"),
        DbColumn.Create<bool>("IsBillable"));

    public static DbTable CommonGroupListTable(string tablePrefix) => DbTable.Create(tablePrefix + "CommonGroupList",
        DbColumn.Create<int>("CommonId"),
        DbColumn.Create<byte>("ReportGroupType"),
        DbColumn.Create<string>("KeyHash"),
        DbColumn.Create<string>("Key"),
        DbColumn.Create<string>("UpperKey"),
        DbColumn.Create<string>("Name"),
        DbColumn.Create<string>("Color"),
        DbColumn.Create<bool>("IsBillable"));

    public static DbTable GroupTable(string tablePrefix) => DbTable.Create(tablePrefix + "Group",
        DbColumn.Create<int>("ReportId"),
        DbColumn.Create<int>("GroupId"),
        DbColumn.Create<byte>("ReportGroupType"),
        DbColumn.Create<string>("KeyHash"),
        DbColumn.Create<string>("Key"),
        DbColumn.Create<string>("Name"),
        DbColumn.Create<string>("Color"),
        DbColumn.Create<bool>("SkipColor"),
        DbColumn.Create<byte[]>("Icon16"),
        DbColumn.Create<byte[]>("Icon32"),
        DbColumn.Create<int?>("FolderId"),
        DbColumn.Create<string>("GroupType"),
        DbColumn.Create<bool>("IsBillable"),
        DbColumn.Create<int?>("CommonId"),
        DbColumn.Create<string>("SourceId"),
        DbColumn.Create<long?>("CurrentChangeSequence"),
        DbColumn.Create<int?>("CurrentChangeRandomValue"),
        DbColumn.Create<string>("Other"));

    public static DbTable GroupTimeTable(string tablePrefix, ActivityReportTimeTableRule timeTableRule, byte reportGroupType) =>
        timeTableRule.ContainsDayOfWeekColumn
            ? DbTable.Create(GetGroupTimeTableName(tablePrefix, timeTableRule.TimeGrouping, reportGroupType),
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<DateTime>("Hour"),
                DbColumn.Create<int>("DayOfWeek"),
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<int>("TotalSeconds"))
            : DbTable.Create(GetGroupTimeTableName(tablePrefix, timeTableRule.TimeGrouping, reportGroupType),
                DbColumn.Create<int>("ReportId"),
                DbColumn.Create<DateTime>("Hour"),
                DbColumn.Create<int>("CommonId"),
                DbColumn.Create<int>("TotalSeconds"));
}
