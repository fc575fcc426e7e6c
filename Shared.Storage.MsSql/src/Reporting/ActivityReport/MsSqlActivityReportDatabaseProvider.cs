/*
 * Builds SQL Server command text for storing and querying activity reports. The data covers
 * activities, an hour-by-hour index of which activity touched which hour, per-group time totals
 * kept at day and year granularity, shared common group and group-list lookup rows, and per-report
 * timeline summaries. Every table name derives from the fixed "Ar_" prefix. Most methods return
 * text with @-named placeholders, so callers must bind parameters under exactly those names.
 * Others inline integer ids, formatted dates or quote-doubled strings directly into the text. The
 * constructor validates the reporting connection and precomputes week-bucketing templates that
 * GetDateSql fills in later.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Databases.Sql;
using Oblatix.CyveTor.Shared.DocumentDb.Sql;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using ActivityReader = Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using ReportQueries = Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Time;

namespace Shared.Storage.MsSql.Reporting.ActivityReport
{
    /// <summary>
    /// Holds no per-call state beyond the connection info, the table descriptors and the week
    /// templates. After construction every method only assembles strings, so one instance can serve
    /// any number of callers.
    /// </summary>
    public class MsSqlActivityReportDatabaseProvider : ISqlActivityReportDatabaseProvider
    {
        /// <summary>
        /// Static and read-only, so it is already set when the property initializers below run.
        /// That is why those initializers can use it outside the constructor.
        /// </summary>
        public static readonly string TablePrefix = "Ar_";

        public SqlConnectionInfo ConnectionInfo { get; }
        public DbTable ActivityTable { get; }
        /// <summary>
        /// Like the next two properties, this descriptor is built once at construction time from
        /// the shared prefix. It is never reassigned.
        /// </summary>
        public DbTable TimelineSummaryTable { get; } = ActivityReportTables.TimelineSummaryTable(TablePrefix);
        public DbTable CommonGroupTable { get; } = ActivityReportTables.CommonGroupTable(TablePrefix);
        public DbTable CommonGroupListTable { get; } = ActivityReportTables.CommonGroupListTable(TablePrefix);
        /// <summary>
        /// Maps each first day of the week to a composite-format template with {0} for the
        /// hours-since-base expression and {1} for the day-start shift. GetDateSql fills it in to
        /// bucket hours into weeks.
        /// </summary>
        private readonly Dictionary<DayOfWeek, string> _weekSql;

        public MsSqlActivityReportDatabaseProvider(IGlobalAppSettingsSnapshot appSettingsSnapshot)
        {
            // Reporting is the database type read here. The rest of the provider assumes this
            // connection.
            var connectionInfo = appSettingsSnapshot.GetConnectionInfo(DatabaseTypes.Reporting);
            // Only a null connection string is rejected. An empty string passes this check and is
            // stored as is.
            if (connectionInfo.ConnectionString == null) {
                throw new InvalidOperationException("Sql Server connection string missing at activityReport.database.connectionString");
            }

            ConnectionInfo = connectionInfo;
            ActivityTable = ActivityReportTables.ActivityTable(TablePrefix);
            // The offset is ((7 - d) / 7 * 7 + d - 1) * 24 hours, using integer division. For
            // Monday (d = 1) it is 0. For Saturday (d = 6) it is 5 * 24 = 120. For Sunday (d = 0),
            // (7 / 7) * 7 - 1 = 6, so 144. Doubled braces keep {0} and {1} as placeholders, while
            // the offset is baked in as a number. In SQL the hour count minus the shift and the
            // offset is integer-divided by 168 and multiplied back, which floors it to a whole
            // week. The offset is then re-added and the total is counted from 1900-01-01, which
            // was a Monday.
            _weekSql = 
                0.Through(7).ToDictionary(d => (DayOfWeek)d, 
                    d => $"dateadd(hh,({{0}} - {{1}}) - {(((7 - d) / 7 * 7 + d - 1) * 24)}) / 168 * 168 + {(((7 - d) / 7 * 7 + d - 1) * 24)},'1900-01-01')");
        }

        /// <summary>
        /// Rewrites every mutable column of one activity identified by ReportId and ActivityId.
        /// SourceId is not in the set list, so it keeps its stored value.
        /// </summary>
        public string UpdateActivitySql()
        {
            return
                "update " + TablePrefix + "Activity set Name = @Name, GroupId = @GroupId, CommonGroupId = @CommonGroupId, GroupListId = @GroupListId, " +
                "CommonGroupListId = @CommongroupListId, IsActive = @IsActive, IsBillable= @IsBillable, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " +
                "EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, Notes = @Notes, RelatedActivityId = @RelatedActivityId, CurrentChangeSequence = @CurrentChangeSequence," +
                "CurrentChangeRandomValue = @CurrentChangeRandomValue, Other = @Other where ReportId = @ReportId and ActivityId = @ActivityId";
        }
        
        /// <summary>
        /// Touches every activity in the report that shares the group list, not a single activity.
        /// Renaming a group list therefore renames all of its activities at once.
        /// </summary>
        public string UpdateActivityNamesSql()
        {
            return 
                "update " + TablePrefix + "Activity set Name = @Name, IsBillable = @IsBillable " + 
                "where ReportId = @ReportId and GroupListId = @GroupListId";
        }
        
        public string UpdateActivityCommonGroupIdsSql()
        {
            return
                "update " + TablePrefix + "Activity set CommonGroupId = @CommonGroupId " + 
                "where ReportId = @ReportId and GroupId = @GroupId";
        }
        
        /// <summary>
        /// Same bulk pattern as the group version, keyed by GroupListId.
        /// </summary>
        public string UpdateActivityCommonGroupListIdsSql()
        {
            return 
                "update " + TablePrefix + "Activity set CommonGroupListId = @CommonGroupListId " + 
                "where ReportId = @ReportId and GroupListId = @GroupListId";
        }
        
        public string DeleteActivitySql()
        {
            return "delete from " + TablePrefix + "Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        public string DeleteActivityWhereEndTimeBeforeMinTimeSql()
        {
            return $"delete from {TablePrefix}Activity where ReportId = @ReportId and EndLocalTime <= @minTime";
        }

        public string DeleteActivityByHourWhereEndTimeBeforeMinTimeSql()
        {
            return $"delete from {TablePrefix}ActivityByHour where ReportId = @ReportId and Hour < @minTime";
        }

        public string UpdateActivityWhereStartTimeBeforeMinTimeSql()
        {
            return
                $"update {TablePrefix}Activity set StartLocalTime = @minTime," +
                $"StartUtcTime = dateadd(minute, datediff(minute, StartLocalTime, StartUtcTime), cast(@minTime as smalldatetime)) " +
                $"where ReportId = @ReportId and StartLocalTime < @minTime and EndLocalTime > @minTime";
        }
        
        /// <summary>
        /// Writes both the overall start and end and the active-only start and end of one report's
        /// single summary row. Each edge carries the activity id plus local and UTC times.
        /// </summary>
        public string UpdateTimelineSummarySql()
        {
            return
                "update " + TablePrefix + "TimelineSummary set " + 
                "StartActivityId = @StartActivityId, StartLocalTime = @StartLocalTime, StartUtcTime = @StartUtcTime, " + 
                "EndActivityId = @EndActivityId, EndLocalTime = @EndLocalTime, EndUtcTime = @EndUtcTime, " + 
                "ActiveStartActivityId = @ActiveStartActivityId, ActiveStartLocalTime = @ActiveStartLocalTime, ActiveStartUtcTime = @ActiveStartUtcTime, " + 
                "ActiveEndActivityId = @ActiveEndActivityId, ActiveEndLocalTime = @ActiveEndLocalTime, ActiveEndUtcTime = @ActiveEndUtcTime " + 
                "where ReportId = @ReportId";
        }

        public string DeleteGroupTimesByDayBeforeMinTimeSql(byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType)} " + 
                   $"where ReportId = @ReportId and Hour < @minTime";
        }

        public string DeleteGroupTimesByYearBeforeMinTimeSql(byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
                   "where ReportId = @ReportId and Hour < @minTimeYear";
        }

        public string UpdateReportGroupTypeByYearBeforeMinTimeSql(byte reportGroupType)
        {
            return $"update {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " + 
                   $"set TotalSeconds = {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)}.TotalSeconds - t1.TotalSeconds " + 
                   $"from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " + 
                   "join(" +
                   "select ReportId, Hour, DayOfWeek, CommonId, sum(TotalSeconds) TotalSeconds " +
                   "from(" +
                   "select ReportId, dateadd(day, datediff(day, Hour, @minTimeYear), Hour) Hour, ((datediff(hh, '1900-01-01', Hour) + 16646280) / 24 + 1) % 7 DayOfWeek, CommonId, TotalSeconds " +
                   "from " + GetGroupTimeTableName(ActivityReportTimeGrouping.Day, reportGroupType) +
                   " where ReportId = @ReportId and Hour < @minTime and Hour >= @minTimeYear" +
                   ") t2 group by ReportId, Hour, DayOfWeek, CommonId" +
                   ") t1 on " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                   ".Hour = t1.Hour and " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                   ".CommonId = t1.CommonId and " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) +
                   ".DayOfWeek = t1.DayOfWeek and " + GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType) + ".ReportId = t1.ReportId ";
        }

        /// <summary>
        /// Cleans up yearly rows whose total reached exactly zero, for example after the
        /// subtraction above.
        /// </summary>
        public string DeleteGroupTimesByYearWhereTotalSecondsZeroSql(byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, reportGroupType)} " +
                   $"where ReportId = @ReportId and TotalSeconds = 0";
        }

        /// <summary>
        /// Delegates to the shared helper, naming the activity table and ActivityId as the column
        /// it works on.
        /// </summary>
        public string CollectActivityGarbageSql()
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                TablePrefix + "Activity", "ActivityId");
        }

        /// <summary>
        /// The hourly activity index is named through ActivityReportTables rather than being
        /// spelled out here, and Hour is the column passed to the helper.
        /// </summary>
        public string CollectActivityByHourGarbageSql()
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                ActivityReportTables.GetActivityTimeTableName(TablePrefix), "Hour");
        }

        public string CollectTimelineSummaryGarbageSql()
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                TablePrefix + "TimelineSummary", "ReportId");
        }

        /// <summary>
        /// Reads one activity, including SourceId, which the update above never writes.
        /// </summary>
        public string GetActivitySql()
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, " +
                "IsActive, IsBillable, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, " +
                "RelatedActivityId, SourceId, CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix +
                "Activity where ReportId = @ReportId and ActivityId = @ActivityId";
        }

        /// <summary>
        /// With onlyActive, a null IsActive counts as active. For the start edge it takes the
        /// earliest StartLocalTime. Otherwise it takes the latest EndLocalTime. ActivityId breaks
        /// ties in the same direction, so the chosen row is deterministic.
        /// </summary>
        public string GetFirstOrLastActivitySql(bool onlyActive, FirstActivityOrder order)
        {
            return 
                "select top 1 ActivityId, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, IsActive from " + TablePrefix +
                "Activity where ReportId = @ReportId " + (onlyActive ? "and (IsActive = 1 or IsActive is null) " : "") +
                (order.Field == ActivityField.Start ? "order by StartLocalTime, ActivityId " : "order by EndLocalTime desc, ActivityId desc ");
        }
        
        public string GetActivitiesSql(
            IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime, 
            EnumerateActivitiesOrder order)
        {
            // sql server performs badly when query returns a lot of sorted rows
            var useActivityHourTable = fromTime != null && toTime != null && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10);
            // distinct collapses the many hour rows one activity has into a single id pair. The
            // left join keeps index rows even if their activity is gone, and such rows come back
            // with null activity columns.
            if (useActivityHourTable) {
                return
                    "select a.ReportId, a.ActivityId, a.Name, a.GroupId, a.CommonGroupId, a.GroupListId, a.CommonGroupListId, a.IsActive, a.IsBillable, " +
                    "a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime, a.Notes, a.RelatedActivityId, a.SourceId, " +
                    "a.CurrentChangeSequence, a.CurrentChangeRandomValue, a.Other from ( " +
                    "    select distinct ReportId, ActivityId " +
                    "    from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                    "    where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                    "        and ah.Hour between @FromHour and @ToHour ) ah " +
                    "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId " +
                    (order != null ? "order by " + (order.Field == EnumerateActivitiesOrderField.Start ? "StartLocalTime" : "EndLocalTime") + 
                        (order.Direction == EnumerateActivitiesOrderDirection.Ascending ? "" : " desc") : string.Empty);
            }

            // Forces the local-time index and applies an overlap test rather than containment.
            // With bounds 10:00–12:00, an activity 09:00–10:00 is excluded while 11:30–13:00 is
            // included. A null bound drops its side of the test, and a null order leaves the rows
            // unsorted.
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix + "Activity with (index(IX_Ar_Activity_LocalTime)) " +
                "where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty) +
                (order != null ? "order by " + (order.Field == EnumerateActivitiesOrderField.Start ? "StartLocalTime" : "EndLocalTime") + 
                    (order.Direction == EnumerateActivitiesOrderDirection.Ascending ? "" : " desc") : string.Empty);
        }

        public string GetProductivityActivitiesSql(IEnumerable<int> reportIds)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("with ReportIds(ReportId) AS (");
            commandText.AppendLine($" select ReportId from (values {string.Join(',', reportIds.Select(id => $"({id})"))}");
            commandText.AppendLine(") as r(ReportId))");
            commandText.AppendLine($"select a.CommonGroupId, a.StartLocalTime, a.EndLocalTime from {TablePrefix}Activity a");
            commandText.AppendLine("join ReportIds r on r.ReportId = a.ReportId");
            commandText.AppendLine("where a.StartLocalTime < @ToTime and a.EndLocalTime > @FromTime");
            return commandText.ToString();
        }
        
        /// <summary>
        /// Same VALUES-CTE technique for common group ids. It returns each matching common group's
        /// type and key, and needs at least one id.
        /// </summary>
        public string GetProductivityCommonGroupsSql(IEnumerable<int> commonGroupIds)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("with CommonIds(CommonId) AS (");
            commandText.AppendLine($"select CommonId from (values {string.Join(',', commonGroupIds.Select(id => $"({id})"))}");
            commandText.AppendLine(") as c(CommonId))");
            commandText.AppendLine($"select cg.CommonId, cg.ReportGroupType, cg.[Key] from {TablePrefix}CommonGroup cg");
            commandText.AppendLine("join CommonIds i on i.CommonId = cg.CommonId");
            return commandText.ToString();
        }
        
        public string GetLastCreatedActivitiesSql()
        {
            return
                "select top (@ActivityCount) ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from Ar_Activity where ReportId = @ReportId " +
                "order by ActivityId desc ";
        }

        /// <summary>
        /// Same branch rule and parameter contract as GetActivitiesSql, but it returns only the
        /// columns needed to compute times and never adds an order by.
        /// </summary>
        public string GetActivityTimesSql(
            IEnumerable<string> reportIdParameters, DateTime? fromTime, DateTime? toTime)
        {
            var useActivityHourTable = fromTime != null && toTime != null && toTime.Value.Subtract(fromTime.Value).Duration() <= TimeSpan.FromDays(10);
            if (useActivityHourTable) {
                return
                    "select a.ReportId, a.GroupId, a.CommonGroupId, a.IsActive, a.StartLocalTime, a.StartUtcTime, a.EndLocalTime, a.EndUtcTime from ( " +
                    "    select distinct ReportId, ActivityId " +
                    "    from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                    "    where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                    "        and ah.Hour between @FromHour and @ToHour ) ah " +
                    "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
            
            return
                "select ReportId, GroupId, CommonGroupId, IsActive, StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime from " +
                TablePrefix + "Activity " +
                " where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                (toTime != null ? "and StartLocalTime < @ToTime " : string.Empty) +
                (fromTime != null ? "and EndLocalTime > @FromTime " : string.Empty);
        }
        
        /// <summary>
        /// Both arguments are parameter names without the @. Passing null for the maximum drops the
        /// upper bound on ActivityId.
        /// </summary>
        public string GetActivityIdStartEndByGroupIdSql(string groupIdParameter, string maxActivityIdParameter)
        {
            return
                "select ActivityId, StartLocalTime, EndLocalTime from " + TablePrefix +
                "Activity " +
                " where ReportId = @ReportId and GroupId=@" + groupIdParameter +
                (maxActivityIdParameter != null ? " and ActivityId <= @" + maxActivityIdParameter : string.Empty);
        }

        public string GetActivitiesByIdsSql(IEnumerable<string> activityIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and ActivityId in (" + string.Join(", ", activityIdParameters.Select(p => "@" + p)) + ")";
        }

        public string GetActivitiesByGroupIdsSql(IEnumerable<string> groupIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and GroupId in (" + string.Join(", ", groupIdParameters.Select(p => "@" + p)) + ")";
        }

        public string GetActivitiesByGroupListIdsSql(IEnumerable<string> groupListIdParameters)
        {
            return
                "select ReportId, ActivityId, Name, GroupId, CommonGroupId, GroupListId, CommonGroupListId, IsActive, IsBillable, " +
                "StartLocalTime, StartUtcTime, EndLocalTime, EndUtcTime, Notes, RelatedActivityId, SourceId, " +
                "CurrentChangeSequence, CurrentChangeRandomValue, Other from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId and GroupListId in (" + string.Join(", ", groupListIdParameters.Select(p => "@" + p)) + ")";
        }

        public string GetActiveTimeActivitiesSql(
            IEnumerable<string> reportIdParameters, DateTime fromTime, DateTime toTime)
        {
            var useActivityHourTable = toTime.Subtract(fromTime).Duration() <= TimeSpan.FromDays(10);
            if (useActivityHourTable) {
                return
                    "select a.ReportId, a.Name, a.GroupListId, a.IsActive, a.StartLocalTime, a.EndLocalTime from ( " +
                    "    select distinct ReportId, ActivityId " +
                    "    from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " ah " +
                    "    where ah.ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                    "        and ah.Hour between @FromHour and @ToHour ) ah " +
                    "left join " + TablePrefix + "Activity a on ah.ReportId = a.ReportId and ah.ActivityId = a.ActivityId ";
            }
            
            return 
                "select ReportId, Name, GroupListId, IsActive, StartLocalTime, EndLocalTime from " + TablePrefix + "Activity " +
                "where ReportId in (" + string.Join(", ", reportIdParameters.Select(p => "@" + p)) + ") " +
                "and StartLocalTime < @ToTime and EndLocalTime > @FromTime";
        }

        /// <summary>
        /// Reads precomputed edges from the summary table instead of scanning activities.
        /// onlyActive selects the Active* columns.
        /// </summary>
        public string GetFirstLastActivitiesSql(IEnumerable<string> reportIdParameters, bool onlyActive)
        {
            if (onlyActive) {
                return 
                    $"select ReportId, ActiveStartLocalTime, ActiveEndLocalTime from {TablePrefix}TimelineSummary " +
                    $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => $"@{p}"))}) ";
            }
            
            return 
                $"select ReportId, StartLocalTime, EndLocalTime from {TablePrefix}TimelineSummary " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => $"@{p}"))}) ";
        }

        /// <summary>
        /// Computes each report's first start and last end directly from activities, optionally
        /// restricted by common group-list id. With inverse the list becomes "not in". Because of
        /// SQL null comparison rules, an activity with a null CommonGroupListId matches neither
        /// form once a filter is present.
        /// </summary>
        public string GetFirstLastActivitiesFromTagsSql(
            IEnumerable<string> reportIdParameters, IEnumerable<string> commonIdParameters, bool inverse)
        {
            var filter = commonIdParameters != null
                ? $"and CommonGroupListId {(inverse ? "not " : "")} in ({string.Join(",", commonIdParameters.Select(p => $"@{p}"))}) "
                : string.Empty;
            return
                $"select ReportId, Min(StartLocalTime) as MinLocalTime, Max(EndLocalTime) as MaxLocalTime from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => $"@{p}"))}) " +
                $"{filter}" +
                "group by ReportId";
        }

        public string GetTimelineSummarySql()
        {
            return
                "select ReportId, StartActivityId, StartLocalTime, StartUtcTime, EndActivityId, EndLocalTime, EndUtcTime, " + 
                "ActiveStartActivityId, ActiveStartLocalTime, ActiveStartUtcTime, ActiveEndActivityId, ActiveEndLocalTime, ActiveEndUtcTime " + 
                "from " + TablePrefix + "TimelineSummary where ReportId = @ReportId";
        }
        
        /// <summary>
        /// Grouping includes Name and Notes, so a group list used with differing names or notes
        /// yields one row per combination, each with its own highest change sequence.
        /// </summary>
        public string GetLatestGroupListSql(IEnumerable<string> reportIdParameters)
        {
            return
                $"select ReportId,GroupListId, Name, Notes, Max(CurrentChangeSequence) as LatestChange from {TablePrefix}Activity " +
                $"where ReportId in ({string.Join(", ", reportIdParameters.Select(p => $"@{p}"))}) " +
                "group by ReportId, GroupListId, Name, Notes";
        }
        
        public string GetUsedGroupListIdsSql()
        {
            return
                "select distinct GroupListId from " + TablePrefix + "Activity " +
                " where ReportId = @ReportId ";
        }

        /// <summary>
        /// Returns the descriptor of the hourly activity index table, the same table the name-based
        /// methods above reach through GetActivityTimeTableName.
        /// </summary>
        public DbTable ActivityTimeTableByHour()
        {
            return ActivityReportTables.ActivityTimeTable(TablePrefix);
        }

        public string DeleteActivityTimeByHourSql(int? queryIndex)
        {
            return 
                "delete from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix) + " where " +
                $"ReportId = @ReportId{queryIndex} and " +
                $"Hour = @Hour{queryIndex} and " + 
                $"ActivityId = @ActivityId{queryIndex}";
        }

        public string GetCommonGroupIdsSql(IEnumerable<string> keyHashParameters)
        {
            return 
                $"select CommonId, KeyHash from {TablePrefix}CommonGroup " +
                $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => $"@{p}"))})";
        }

        /// <summary>
        /// The icon columns are only assigned when their flag is set, so an update can leave stored
        /// icons untouched. Every parameter name carries the same queryIndex suffix, as in
        /// DeleteActivityTimeByHourSql.
        /// </summary>
        public string UpdateCommonGroupSql(int? queryIndex, bool updateIcon16, bool updateIcon32)
        {
            return
                $"update {TablePrefix}CommonGroup set ReportGroupType = @ReportGroupType{queryIndex}, KeyHash = @KeyHash{queryIndex}, " +
                $"GroupType = @GroupType{queryIndex}, [Key] = @Key{queryIndex}, Name = @Name{queryIndex}, Color = @Color{queryIndex}, " +
                (updateIcon16 ? $"Icon16 = @Icon16{queryIndex}, " : "") +
                (updateIcon32 ? $"Icon32 = @Icon32{queryIndex}, " : "") + 
                $"IsBillable = @IsBillable{queryIndex}, UpperKey = @UpperKey{queryIndex} " +
                $"where CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Anti-join by (ReportGroupType, KeyHash). Common groups that no per-report Group row
        /// references any more are deleted.
        /// </summary>
        public string ColllectCommonGroupGarbageSql()
        {
            return
                $"delete from {TablePrefix}CommonGroup where CommonId in " +
                $"(select dg.CommonId from {TablePrefix}CommonGroup dg " +
                $"left join {TablePrefix}Group gtg on dg.ReportGroupType = gtg.ReportGroupType and dg.KeyHash = gtg.KeyHash " +
                "where gtg.ReportGroupType is null)";
        }

        public string GetCommonGroupListIdsSql(IEnumerable<string> keyHashParameters)
        {
            return 
                $"select CommonId, KeyHash from {TablePrefix}CommonGroupList " +
                $"where ReportGroupType = @ReportGroupType and KeyHash in ({string.Join(",", keyHashParameters.Select(p => $"@{p}"))})";
        }

        /// <summary>
        /// Lists which common id each of one report's group lists maps to, read from the group-list
        /// table named in full.
        /// </summary>
        public string GetCommonGroupListIdMapSql()
        {
            return 
                "select CommonId, GroupListId from Ar_GroupList " +
                "where ReportId = @ReportId ";
        }

        /// <summary>
        /// The count column is unnamed, so readers must take it by position.
        /// </summary>
        public string GetGroupListUsageCountSql()
        {
            return "select GroupListId, count(*) from " + TablePrefix + "Activity where ReportId = @ReportId group by GroupListId";
        }

        /// <summary>
        /// The last hour and total seconds are also unnamed, so they are read positionally as the
        /// second and third columns.
        /// </summary>
        public string GetCommonGroupListUsageTimeSummarySql()
        {
            return
                "select CommonId, max(Hour), sum(TotalSeconds) from " + TablePrefix + "TagListByDay where ReportId = @ReportId group by CommonId";
        }

        /// <summary>
        /// Unlike UpdateCommonGroupSql, there are no icon or group-type columns here, and there is
        /// no queryIndex suffix, so one statement covers one row.
        /// </summary>
        public string UpdateCommonGroupListSql()
        {
            return
                "update " + TablePrefix + "CommonGroupList set ReportGroupType = @ReportGroupType, KeyHash = @KeyHash, [Key] = @Key, Name = @Name, Color = @Color, " +
                "IsBillable = @IsBillable, UpperKey = @UpperKey where CommonId = @CommonId";
        }

        /// <summary>
        /// Same anti-join cleanup as for common groups, matched against the per-report GroupList
        /// table.
        /// </summary>
        public string CollectCommonGroupListGarbageSql()
        {
            return
                $"delete from {TablePrefix}CommonGroupList where CommonId in " +
                $"(select dgl.CommonId from {TablePrefix}CommonGroupList dgl " +
                $"left join {TablePrefix}GroupList gtgl on dgl.ReportGroupType = gtgl.ReportGroupType and dgl.KeyHash = gtgl.KeyHash " +
                "where gtgl.ReportGroupType is null)";
        }

        public DbTable GroupTimeTable(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return ActivityReportTables.GroupTimeTable(TablePrefix, timeTableRule, reportGroupType);
        }

        public string GetGroupTimesSql(
            ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return 
                $"select Hour, CommonId, TotalSeconds{GetDayOfWeekColumn(timeTableRule)} " + 
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " + 
                $"where ReportId = @ReportId {GetDayOfWeekCondition(timeTableRule, "@")} " +
                $"and Hour in ({string.Join(",", hourParameters.Select(p => $"@{p}"))})";
        }

        public string GetGroupTimeDuplicatesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return
                $"select gto.Hour, gto.TotalSeconds, gtn.TotalSeconds{GetDayOfWeekColumn(timeTableRule, "gto.")} " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gto " +
                $"join {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} gtn " +
                 "on gto.ReportId = gtn.ReportId and gto.Hour = gtn.Hour " +
                $"{GetDayOfWeekCondition(timeTableRule, "gto.", "gtn.")} " + 
                $"where gto.ReportId = @ReportId and gto.CommonId = @OldCommonId and gtn.CommonId = @NewCommonId";
        }

        /// <summary>
        /// Every value is inlined rather than bound. The hour is written in the invariant
        /// "yyyy-MM-ddTHH:mm:ss" form, so fractional seconds are dropped and the text does not
        /// depend on the current culture. A null dayOfWeek omits the DayOfWeek test entirely.
        /// </summary>
        public DbQuery UpdateGroupTimeQuery(
            ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int totalSeconds, 
            int reportId, DateTime hour, int? dayOfWeek, int commonId)
        {
            return DbQuery.Create(
                $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} set TotalSeconds = {totalSeconds} " +
                $"where ReportId = {reportId} and  " +
                $"Hour = '{hour.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)}' {GetDayOfWeekCondition(dayOfWeek)} and " +
                $"CommonId = {commonId}");
        }

        public string DeleteGroupTimeSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType, int? queryIndex)
        {
            return
                $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId{queryIndex} and " +
                $"Hour = @Hour{queryIndex} {GetDayOfWeekCondition(timeTableRule, "@", "", queryIndex?.ToString())} and " +
                $"CommonId = @CommonId{queryIndex}";
        }

        /// <summary>
        /// Removes every time row of one common id in a report, across all hours.
        /// </summary>
        public string DeleteGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                   $"where ReportId = @ReportId and CommonId = @CommonId";
        }

        public string DeleteGroupTimesSql(
            ActivityReportTimeTableRule timeTableRule, byte reportGroupType, IEnumerable<string> hourParameters)
        {
            return
                $"delete from {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                $"where ReportId = @ReportId and Hour in ({string.Join(",", hourParameters.Select(p => $"@{p}"))}) " + 
                $"{GetDayOfWeekCondition(timeTableRule, "@")} and CommonId = @CommonId";
        }

        public string CopyGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte oldReportGroupType, byte newReportGroupType)
        {
            return
                $"insert into {GetGroupTimeTableName(timeTableRule.TimeGrouping, newReportGroupType)}(ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, CommonId, TotalSeconds)" +
                $"select ReportId, Hour{GetDayOfWeekColumn(timeTableRule)}, @NewCommonId, TotalSeconds " +
                $"from {GetGroupTimeTableName(timeTableRule.TimeGrouping, oldReportGroupType)} " +
                "where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Re-points rows to the new id in place. Hours where the new id already has a row are the
        /// ones GetGroupTimeDuplicatesSql reports.
        /// </summary>
        public string MoveGroupTimesSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return
                $"update {GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType)} " +
                "set CommonId = @NewCommonId where ReportId = @ReportId and CommonId = @OldCommonId";
        }

        /// <summary>
        /// Same helper as the other collectors, applied to one group type's time table with Hour as
        /// the column.
        /// </summary>
        public string CollectTimeGarbageSql(ActivityReportTimeTableRule timeTableRule, byte reportGroupType)
        {
            return MsSqlReportDatabaseProviderHelper.CollectTableGarbageSql(
                GetGroupTimeTableName(timeTableRule.TimeGrouping, reportGroupType), "Hour");
        }

        /// <summary>
        /// Each parameter becomes an "UpperKey like" test, and the tests are ORed, so the caller
        /// supplies the full pattern, wildcards included. An empty list leaves the parentheses
        /// empty.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return 
                $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " + 
                $"where ReportGroupType = @ReportGroupType and ({string.Join(" or ", keyStartParameters.Select(p => $"UpperKey like @{p}"))})";
        }

        public string GetUserCommonGroupListSql(IEnumerable<string> keyStartParameters)
        {
            return 
                $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
                "join (" +
                $"  select gl.CommonId, max(gl.ReportId) ReportId" + 
                $"  from {TablePrefix}GroupList gl " + 
                $"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " + 
                $"  join {TablePrefix}CommonGroupList cgl on gl.CommonId = cgl.CommonId" +
                "  where t.OwnerId = @UserId and cgl.ReportGroupType = @ReportGroupType " + 
                $"  and ({string.Join(" or ", keyStartParameters.Select(p => $"cgl.UpperKey like @{p}"))}) " + 
                "  group by gl.CommonId) t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        /// <summary>
        /// Integer ids are inlined into the in-list, and at least one is required.
        /// </summary>
        public string GetCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return
                $"select CommonId, ReportGroupType, KeyHash, [Key], Name, Color, IsBillable from {TablePrefix}CommonGroupList " +
                $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// Same latest-report-per-common-id selection as the pattern overload, filtered by inlined
        /// ids instead of key patterns.
        /// </summary>
        public string GetUserCommonGroupListSql(IEnumerable<int> commonIds)
        {
            return 
                $"select gl.CommonId, gl.ReportGroupType, gl.KeyHash, gl.[Key], gl.Name, gl.Color, gl.IsBillable from {TablePrefix}GroupList gl " +
                "join (" +
                $"  select gl.CommonId, max(gl.ReportId) ReportId" +
                $"  from {TablePrefix}GroupList gl " +
                $"  join {TablePrefix}Timeline t on t.ReportId = gl.ReportId " +
                $"  where t.OwnerId = @UserId and gl.CommonId in ({string.Join(", ", commonIds)}) " +
                "  group by gl.CommonId) t on t.ReportId = gl.ReportId and t.CommonId = gl.CommonId";
        }

        /// <summary>
        /// Each entry of hourQueryByTable becomes one union all branch over a
        /// TagListBy{TimeGrouping} table. The hour-range, hour-of-day and day-of-week tests are
        /// applied inside each branch, while report and common id filters apply once outside.
        /// reportIds must be non-empty. A null commonIds means every common id.
        /// </summary>
        public string GetQueryTimesSql(
            int[] reportIds, string selectColumn, string groupByColumn, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            int[] commonIds, int[] hoursOfDay, DayOfWeek[] daysOfWeek, DayStartShift dayStartShift)
        {
            var builder = new StringBuilder();
            // selectColumn is added inside the derived table, so groupByColumn can name its alias
            // in the outer group by. The alias Date produced by GetHourOfDayColumnSql is one such
            // pairing.
            var groupByCommonIdColumns = string.IsNullOrEmpty(groupByColumn) ? "CommonId" : $"CommonId, {groupByColumn}";
            builder.AppendLine($"select sum(TotalSeconds) TotalSeconds, {groupByCommonIdColumns}");
            builder.AppendLine("from (");
            
            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    builder.AppendLine("union all");
                }
                // HourSign is written immediately before TotalSeconds, so a sign there flips that
                // branch's contribution to the outer sum.
                builder.AppendLine($"select ReportId, CommonId, {queryInfo.Key.HourSign}TotalSeconds");
                if (!string.IsNullOrEmpty(selectColumn)) {
                    builder.Append($", {selectColumn}");
                }

                builder.AppendLine($" from {TablePrefix}TagListBy{queryInfo.Key.TimeGrouping} where ");
                var sections = new[]
                {
                    HourConditionBuilder.GetHourConditions(queryInfo.Value, false),
                    GetHourOfDaySql(hoursOfDay),
                    GetDayOfWeekSql(daysOfWeek, dayStartShift)
                };
                // Null sections, from absent hour or day filters, are dropped and the rest are
                // parenthesised and joined with "and". HourConditionBuilder is called with false
                // here, while the group-time builders below pass true.
                builder.AppendLine(string.Join(" and ", sections.Where(f => f != null).Select(f => "(" + f + ")")));
            }
            
            builder.AppendLine(")" + $" t where ReportId in ({string.Join(",", reportIds)})");
            if (commonIds != null) {
                builder.AppendLine($" and CommonId in ({string.Join(",", commonIds)})");
            }
            builder.AppendLine($"group by {groupByCommonIdColumns}");

            return builder.ToString();
        }

        /// <summary>
        /// The shift is subtracted before taking the hour. With a 4-hour shift, an Hour of 03:00
        /// yields 23.
        /// </summary>
        public string GetHourOfDayColumnSql(DayStartShift dayStartShift)
        {
            return $"datepart(HOUR, dateAdd(hh,{-dayStartShift.Hours}, Hour)) Date";
        }

        /// <summary>
        /// Returns null for no filter, which callers drop from their "and" lists. It tests the
        /// unshifted Hour.
        /// </summary>
        public string GetHourOfDaySql(int[] hoursOfDay)
        {
            if (hoursOfDay == null) {
                return null;
            }

            return "(datepart(HOUR, Hour)) in (" + string.Join(",", hoursOfDay) + ")";
        }

        /// <summary>
        /// The expression adds a fixed hour count, divides by 24, adds 1 and takes the result
        /// modulo 7. The .NET DayOfWeek values are compared as integers. Here dayStartShift is
        /// interpolated through its own string form, not through .Hours.
        /// </summary>
        public string GetDayOfWeekSql(DayOfWeek[] daysOfWeek, DayStartShift dayStartShift)
        {
            if (daysOfWeek != null) {
                return 
                    $"({GetDateTotalHoursSql("Hour")} - {dayStartShift}) / 24 + 1) % 7 in ({string.Join(",", daysOfWeek.Cast<int>())})";
            }
            return null;
        }

        /// <summary>
        /// Returns text with two opening parentheses but only one closing one. GetDayOfWeekSql
        /// supplies the missing closing parenthesis after "+ 1", so the two must change together.
        /// </summary>
        private string GetDateTotalHoursSql(string hourColumn)
        {
            return $"((datediff(hh, '1900-01-01', {hourColumn})+16646280)";
        }

        /// <summary>
        /// Each case first moves the hour back by the day-start shift, then truncates. With a
        /// 4-hour shift, 03:00 falls into the previous day, month or year bucket. The week case
        /// instead subtracts the shift inside the template from _weekSql for the chosen first day.
        /// Its {0} begins with "(", which balances the template's own parentheses.
        /// </summary>
        public string GetDateSql(string hourColumn, ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, DayStartShift dayStartShift)
        {
            switch (dateType) {
                case ReportQueries.GroupByTime.Day:
                    return $"dateadd(dd, 0, datediff(dd, 0, dateadd(hh,{-dayStartShift.Hours},{hourColumn})))";

                case ReportQueries.GroupByTime.Week:
                    return string.Format(_weekSql[firstDayOfWeek], $"(datediff(hh, '1900-01-01', {hourColumn})", dayStartShift);
                case ReportQueries.GroupByTime.Month:
                    return $"dateadd(month, DATEDIFF(month, 0, dateadd(hh,{-dayStartShift.Hours},{hourColumn})), 0)";
                case ReportQueries.GroupByTime.Year:
                    return $"dateadd(year, datediff(yyyy, 0, dateadd(hh,{-dayStartShift.Hours},{hourColumn})), 0)";

                default:
                    // Any other grouping value is rejected, so no SQL is produced for an
                    // unsupported bucket.
                    throw new ArgumentOutOfRangeException("dateType");
            }
        }

        /// <summary>
        /// Key hashes are inlined as string literals with single quotes doubled, so each value
        /// stays inside its literal. A null hash becomes an empty literal. The group type is
        /// inlined as a number.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return 
                $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " +
                $"where KeyHash in ({string.Join(", ", keyHashBatch.Select(h => "'" + h?.Replace("'", "''") + "'"))}) " + 
                $"and ReportGroupType = {reportGroupType}";
        }

        /// <summary>
        /// Like GetUserCommonGroupListSql, but over per-report Group rows, matching the inlined
        /// hashes and returning the row from the user's highest ReportId per common id.
        /// </summary>
        public string GetGroupReportUserCommonGroupsSql(IEnumerable<string> keyHashBatch, byte reportGroupType)
        {
            return
                $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " + 
                "join (" + 
                $"  select g.CommonId, max(g.ReportId) ReportId" + 
                $"  from {TablePrefix}Group g " + 
                $"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " + 
                $"  where t.OwnerId = @UserId and g.KeyHash in ({string.Join(", ", keyHashBatch.Select(h => "'" + h?.Replace("'", "''") + "'"))}) " + 
                $"  and ReportGroupType = {reportGroupType}" + 
                "  group by g.CommonId) t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        /// <summary>
        /// Sums into bigint because a plain int sum of seconds overflows past roughly 2.1 billion
        /// seconds, about 68 years, which many reports over long spans can reach. Report,
        /// day-of-week and hour-of-day filters are applied outside the union through
        /// GetQueryFilters.
        /// </summary>
        public string GetTotalHoursSql(
            int[] reportIds, byte reportGroupType, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift)
        {
            var builder = new StringBuilder();
            builder.AppendLine("select sum(cast(TotalSeconds as bigint)) TotalSeconds from (");
            
            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    builder.AppendLine("union all");
                }
                builder.AppendLine($"select ReportId, Hour, {queryInfo.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }
            builder.AppendLine(") t where ");
            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
            return builder.ToString();
        }

        /// <summary>
        /// Optionally limits to the top maxResultCount common ids by summed seconds. With a name
        /// filter it joins CommonGroup and matches '%filter%' after doubling quotes, so the filter
        /// text itself is still read as like-pattern characters.
        /// </summary>
        public string GetTopGroupsSql(
            int[] reportIds, byte reportGroupType, int? maxResultCount, Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable,
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift, string filter)
        {

            var builder = new StringBuilder();
            builder.Append("select ");
            if (maxResultCount != null) {
                builder.Append($"top {maxResultCount} ");
            }
            builder.Append("t.CommonId, sum(cast(TotalSeconds as bigint)) TotalSeconds from (");
            
            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    builder.AppendLine("union all");
                }

                builder.AppendLine($"select ReportId, Hour, CommonId, {queryInfo.Key.HourSign}TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                builder.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }
            builder.AppendLine(") t ");

            if (!string.IsNullOrEmpty(filter)) {
                builder.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId=t.CommonId");
            }
            builder.AppendLine("where ");
            builder.AppendLine(GetQueryFilters(daysOfWeek, hoursOfDay, reportIds, dayStartShift));
            if (!string.IsNullOrEmpty(filter)) {
                builder.AppendLine($"and cg.Name like '%{filter.Replace("'", "''")}%'");
            }

            builder.AppendLine("group by t.CommonId");
            builder.AppendLine("order by TotalSeconds desc");
            return builder.ToString();
        }

        public string GetAdminTopGroupsSql(IReadOnlySet<byte> reportGroupTypes, bool filter, bool timelineOwner)
        {
            var builder = new StringBuilder();
            // HasIcon reports only whether Icon16 is present, so icon bytes are not transferred
            // with the list.
            builder.AppendLine("select t.CommonId, cg.ReportGroupType, cg.[Key], cg.Name, cg.Color, case when cg.Icon16 is not null then 1 else 0 end HasIcon, t.TotalSeconds");
            builder.AppendLine("from (");
            var afterFirst = false;
            foreach (var groupType in reportGroupTypes) {
                if (afterFirst) {
                    builder.AppendLine("union all");
                }
                builder.AppendLine("select gt.CommonId, sum(cast(gt.TotalSeconds as bigint)) TotalSeconds");
                builder.AppendLine($"from {GetGroupTimeTableName(ActivityReportTimeGrouping.Year, groupType)} gt");
                if (timelineOwner) {
                    builder.AppendLine($"join {TablePrefix}Timeline ti on ti.ReportId = gt.ReportId");
                    builder.AppendLine("where ti.OwnerId = @TimelineOwnerId");
                }

                builder.AppendLine("group by gt.CommonId");
                afterFirst = true;
            }

            builder.AppendLine(") t");
            builder.AppendLine($"join {TablePrefix}CommonGroup cg on cg.CommonId = t.CommonId");
            if (filter) {
                builder.AppendLine("where cg.Name like @Filter");
            }
            builder.AppendLine("order by t.TotalSeconds desc");
            return builder.ToString();
        }

        /// <summary>
        /// Order matters only for readability. The report in-list always comes first and is never
        /// null, so the result is never empty, though reportIds must be non-empty to form a valid
        /// list.
        /// </summary>
        private string GetQueryFilters(DayOfWeek[] daysOfWeek, int[] hoursOfDay, int[] reportIds, DayStartShift dayStartShift)
        {
            var sections = new[]
            {
                $"ReportId in ({string.Join(",", reportIds)})",
                GetDayOfWeekSql(daysOfWeek, dayStartShift),
                GetHourOfDaySql(hoursOfDay)
            };
            return string.Join(" and ", sections.Where(f => f != null).Select(f => "(" + f + ")"));
        }

        /// <summary>
        /// Id-based counterpart of the key-hash lookup, returning the same columns including icons.
        /// </summary>
        public string GetGroupReportCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return
                $"select CommonId, ReportGroupType, KeyHash, GroupType, [Key], Name, Color, Icon16, Icon32, IsBillable from {TablePrefix}CommonGroup " + 
                $"where CommonId in ({string.Join(", ", commonIds)})";
        }

        /// <summary>
        /// Same latest-report-per-common-id selection as the key-hash overload, filtered by inlined
        /// common ids.
        /// </summary>
        public string GetGroupReportUserCommonGroupsSql(IEnumerable<int> commonIds)
        {
            return
                $"select g.CommonId, g.ReportGroupType, g.KeyHash, g.GroupType, g.[Key], g.Name, g.Color, g.Icon16, g.Icon32, g.IsBillable from {TablePrefix}Group g " + 
                "join (" + 
                $"  select g.CommonId, max(g.ReportId) ReportId" + 
                $"  from {TablePrefix}Group g " + 
                $"  join {TablePrefix}Timeline t on t.ReportId = g.ReportId " + 
                $"  where t.OwnerId = @UserId and g.CommonId in ({string.Join(", ", commonIds)}) " + 
                "  group by g.CommonId) t on t.ReportId = g.ReportId and t.CommonId = g.CommonId";
        }

        /// <summary>
        /// Private helper, so the table naming rule lives in ActivityReportTables and every
        /// time-table method above stays consistent with it.
        /// </summary>
        string GetGroupTimeTableName(ActivityReportTimeGrouping timeGrouping, byte reportGroupType)
        {
            return ActivityReportTables.GetGroupTimeTableName(TablePrefix, timeGrouping, reportGroupType);
        }

        /// <summary>
        /// entityName completes the table name as {prefix}Common{entityName}, so "Group" or
        /// "GroupList" reach the two common tables used in this class. Hashes are inlined with
        /// doubled quotes into a VALUES CTE, which needs at least one hash.
        /// </summary>
        public string GetCommonIdsSql(string entityName, byte groupType, IEnumerable<string> keyHashes)
        {
            var builder = new StringBuilder();

            builder.AppendLine("with KeyHashes(KeyHash) as");
            builder.AppendLine($"(select * from (values {string.Join(",\n", keyHashes.Select(kh => "('" + kh?.Replace("'", "''") + "')"))})");
            builder.AppendLine("as KeyHashes(KeyHash))");

            builder.AppendLine($"select cg.CommonId, cg.KeyHash from {TablePrefix}Common{entityName} cg");
            builder.AppendLine("join KeyHashes kh on kh.KeyHash = cg.KeyHash");
            builder.AppendLine($"where cg.ReportGroupType = {groupType}");

            return builder.ToString();
        }

        /// <summary>
        /// Union over the hour-query tables as in GetTotalHoursSql, then filtered and totalled per
        /// report. A null commonIds means all groups. The sum here is not cast to bigint.
        /// </summary>
        public string GetTotalSecondsByReportIdsSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, 
            DayOfWeek[] daysOfWeek, int[] hoursOfDay, DayStartShift dayStartShift)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("select ReportId, sum(TotalSeconds) TotalSeconds");
            commandText.AppendLine("from (");

            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    commandText.AppendLine("union all");
                }

                commandText.AppendLine($"select ReportId, Hour, CommonId, {queryInfo.Key.HourSign}TotalSeconds");
                commandText.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                commandText.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }

            commandText.AppendLine(") t where ");
            var sections = new[]
            {
                "ReportId in (" + string.Join(",", reportIds) + ")",
                commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")",
                GetDayOfWeekSql(daysOfWeek, dayStartShift),
                GetHourOfDaySql(hoursOfDay)
            };
            commandText.AppendLine(string.Join(" and ", sections.Where(f => f != null).Select(f => "(" + f + ")")));
            commandText.AppendLine("group by ReportId");
            return commandText.ToString();
        }

        /// <summary>
        /// Totals per report and hour, with no day or hour-of-day filters. Negative branches,
        /// through HourSign, net out within each hour.
        /// </summary>
        public string GetTotalSecondsByReportHourSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("select ReportId, Hour, sum(TotalSeconds) TotalSeconds");
            commandText.AppendLine("from (");

            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    commandText.AppendLine("union all");
                }

                commandText.AppendLine($"select ReportId, Hour, CommonId, {queryInfo.Key.HourSign}TotalSeconds");
                commandText.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                commandText.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }

            commandText.AppendLine(") t where ");
            var sections = new[]
            {
                "ReportId in (" + string.Join(",", reportIds) + ")",
                commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")"
            };
            commandText.AppendLine(string.Join(" and ", sections.Where(f => f != null).Select(f => "(" + f + ")")));
            commandText.AppendLine("group by ReportId, Hour");
            return commandText.ToString();
        }
        
        /// <summary>
        /// Filters through CTE joins rather than in-lists. The common_ids CTE and its join are
        /// emitted only when commonIds is not null, and both id lists must then be non-empty.
        /// </summary>
        public string GetTotalSecondsByCommonGroupAndReportHourSql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("with report_ids (ReportId) AS (");
            commandText.AppendLine($" select ReportId from (values {string.Join(',', reportIds.Select(id => $"({id})"))}");
            commandText.AppendLine(") as r(ReportId))");

            if (commonIds != null) {
                commandText.AppendLine(", common_ids (CommonId) AS ( ");
                commandText.AppendLine($"select CommonId from (values {string.Join(',', commonIds.Select(id => $"({id})"))}");
                commandText.AppendLine(") as c(CommonId))");
            }

            commandText.AppendLine("select t.CommonId, t.ReportId, t.Hour, sum(t.TotalSeconds) TotalSeconds");
            commandText.AppendLine("from (");

            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    commandText.AppendLine("union all");
                }

                commandText.AppendLine($"select ReportId, Hour, CommonId, {queryInfo.Key.HourSign}TotalSeconds");
                commandText.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                commandText.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }

            commandText.AppendLine(") t ");
            var joins = new[]
            {
                "join report_ids r on t.ReportId = r.ReportId",
                commonIds == null ? null : "join common_ids c on t.CommonId = c.CommonId"
            };
            commandText.AppendLine(string.Join(" ", joins.Where(f => f != null)));
            commandText.AppendLine("group by t.CommonId, t.ReportId, t.Hour");
            return commandText.ToString();
        }

        /// <summary>
        /// Each branch computes its bucket with GetDateSql and also carries Hour and ReportId, so
        /// the outer hour-of-day and report filters can still see them. Results are grouped per
        /// common id and bucket, merging all selected reports.
        /// </summary>
        public string GetTotalSecondsByReportDaySql(
            IEnumerable<int> reportIds, IEnumerable<int> commonIds, byte reportGroupType, 
            Dictionary<TableHourQueryKey, Tuple<DbQueryParameter, DbQueryParameter>[]> hourQueryByTable, 
            ReportQueries.GroupByTime dateType, DayOfWeek firstDayOfWeek, int[] hoursOfDay, DayStartShift dayStartShift)
        {
            var commandText = new StringBuilder();
            commandText.AppendLine("select CommonId, Day, sum(TotalSeconds) TotalSeconds");
            commandText.AppendLine("from (");

            var first = true;
            foreach (var queryInfo in hourQueryByTable) {
                if (first) {
                    first = false;
                }
                else {
                    commandText.AppendLine("union all");
                }

                commandText.AppendLine(
                    $"select ReportId, CommonId, {GetDateSql("Hour", dateType, firstDayOfWeek, dayStartShift)} " +
                    $"Day, {queryInfo.Key.HourSign}TotalSeconds, " +
                    $"Hour");
                commandText.AppendLine($"from {GetGroupTimeTableName(queryInfo.Key.TimeGrouping, reportGroupType)}");
                commandText.AppendLine(HourConditionBuilder.GetHourConditions(queryInfo.Value, true));
            }

            commandText.AppendLine(") t where ");
            var sections = new[]
            {
                "ReportId in (" + string.Join(",", reportIds) + ")",
                commonIds == null ? null : "CommonId in (" + string.Join(",", commonIds) + ")",
                GetHourOfDaySql(hoursOfDay)
            };
            commandText.AppendLine(string.Join(" and ", sections.Where(f => f != null).Select(f => "(" + f + ")")));
            commandText.AppendLine("group by CommonId, Day");
            return commandText.ToString();
        }

        /// <summary>
        /// Returns text despite the name. It lists every report id that has at least one hourly
        /// activity row.
        /// </summary>
        public string GetUsedReportIdsAsync()
        {
            return "select distinct ReportId from " + ActivityReportTables.GetActivityTimeTableName(TablePrefix);
        }

        /// <summary>
        /// The leading comma lets callers append the column straight after another one. Tables
        /// without the column get nothing.
        /// </summary>
        string GetDayOfWeekColumn(ActivityReportTimeTableRule timeTableRule, string columnPrefix = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn) {
                return "";
            }

            return $", {columnPrefix}DayOfWeek";
        }

        /// <summary>
        /// Produces "and {prefix1}DayOfWeek{postfix1} = {prefix2}DayOfWeek". With "@" it compares a
        /// parameter to the column, and with table aliases it compares two rows' columns.
        /// </summary>
        string GetDayOfWeekCondition(
            ActivityReportTimeTableRule timeTableRule, string columnPrefix1, string columnPrefix2 = "", string columnPostfix1 = "")
        {
            if (!timeTableRule.ContainsDayOfWeekColumn) {
                return "";
            }

            return $"and {columnPrefix1}DayOfWeek{columnPostfix1} = {columnPrefix2}DayOfWeek";
        }

        /// <summary>
        /// Inlines the number directly, and a null value adds no condition.
        /// </summary>
        string GetDayOfWeekCondition(int? dayOfWeek)
        {
            if (dayOfWeek != null) {
                return $"and DayOfWeek = {dayOfWeek}";
            }
            return "";
        }
    }
}
