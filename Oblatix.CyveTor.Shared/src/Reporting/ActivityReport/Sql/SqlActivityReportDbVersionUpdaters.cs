using System.Data.Common;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Sql;
using Oblatix.CyveTor.Shared.Databases;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;

namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

/// <summary>
/// Base of the activity report schema steps: runs the step's upgrade script, then the data
/// changes of the step. The table prefix of these steps is "Ar_".
/// </summary>
public abstract class SqlActivityReportDbVersionUpdater : ISqlDatabaseVersionUpdater
{
    protected const string TablePrefix = "Ar_";
    protected const int BatchSize = 500;

    protected SqlActivityReportDbVersionUpdater(Version version)
    {
        Version = version;
    }

    public Version Version { get; }

    public string? UpgradeScript { get; protected set; }

    public async Task UpgradeAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(UpgradeScript))
            await queryable.ExecuteNonQueryAsync(UpgradeScript, null, cancellationToken).ConfigureAwait(false);
        await UpgradeDataAsync(queryable, cancellationToken).ConfigureAwait(false);
    }

    protected virtual Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) => Task.CompletedTask;

    protected static Task<int[]> GetReportIdsAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) =>
        queryable.QueryAsync($"select ReportId from {TablePrefix}Timeline order by ReportId", null, r => Convert.ToInt32(r.GetValue(0)), cancellationToken);
}

/// <summary>
/// 2.1: key hashes become the hash of the upper-cased key (ReportHelper.CreateKeyHash), so keys that
/// differ only in case share a common group. Both common tables are paged by CommonId.
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_1_0_0 : SqlActivityReportDbVersionUpdater
{
    public SqlActivityReportDbVersionUpdater_2_1_0_0() : base(new Version(2, 1, 0, 0))
    {
    }

    /// <summary>(batch size, table name) to the SQL that reads CommonId and Key after @LastCommonId.</summary>
    public Func<int, string, string> CreateGetScript { get; protected set; } = null!;

    protected override async Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        foreach (var table in new[] { TablePrefix + "CommonGroup", TablePrefix + "CommonGroupList" })
        {
            var lastCommonId = 0;
            while (true)
            {
                var rows = await queryable.QueryAsync(CreateGetScript(BatchSize, table),
                    [DbQueryParameter.Create("LastCommonId", lastCommonId)],
                    r => (CommonId: Convert.ToInt32(r.GetValue(0)), Key: r.IsDBNull(1) ? string.Empty : r.GetString(1)),
                    cancellationToken).ConfigureAwait(false);
                if (rows.Length == 0)
                    break;

                foreach (var (commonId, key) in rows)
                {
                    await queryable.ExecuteNonQueryAsync($"update {table} set KeyHash = @KeyHash where CommonId = @CommonId",
                        [DbQueryParameter.Create("KeyHash", ReportHelper.CreateKeyHash(key)), DbQueryParameter.Create("CommonId", commonId)],
                        cancellationToken).ConfigureAwait(false);
                }

                lastCommonId = rows[^1].CommonId;
            }
        }
    }
}

/// <summary>2.2: schema change only.</summary>
public class SqlActivityReportDbVersionUpdater_2_2_0_0 : SqlActivityReportDbVersionUpdater
{
    public SqlActivityReportDbVersionUpdater_2_2_0_0() : base(new Version(2, 2, 0, 0))
    {
    }
}

/// <summary>
/// 2.3: the upper-case keys the key-start searches use are cut to 400 characters, and group names
/// are trimmed (paged per report by GroupId).
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_3_0_0 : SqlActivityReportDbVersionUpdater
{
    public SqlActivityReportDbVersionUpdater_2_3_0_0() : base(new Version(2, 3, 0, 0))
    {
    }

    /// <summary>Batch size to the SQL reading ReportId, GroupId, Name, Other of @ReportId after @LastGroupId.</summary>
    public Func<int, string> CreateGetScript { get; protected set; } = null!;

    public string? PatchUpperKeyScript { get; protected set; }

    protected override async Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(PatchUpperKeyScript))
            await queryable.ExecuteNonQueryAsync(PatchUpperKeyScript, null, cancellationToken).ConfigureAwait(false);

        foreach (var reportId in await GetReportIdsAsync(queryable, cancellationToken).ConfigureAwait(false))
        {
            var lastGroupId = 0;
            while (true)
            {
                var rows = await queryable.QueryAsync(CreateGetScript(BatchSize),
                    [DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("LastGroupId", lastGroupId)],
                    r => (GroupId: Convert.ToInt32(r.GetValue(1)), Name: r.IsDBNull(2) ? null : r.GetString(2)),
                    cancellationToken).ConfigureAwait(false);
                if (rows.Length == 0)
                    break;

                foreach (var (groupId, name) in rows.Where(r => r.Name != null && r.Name != r.Name.Trim()))
                {
                    await queryable.ExecuteNonQueryAsync($"update {TablePrefix}Group set Name = @Name where ReportId = @ReportId and GroupId = @GroupId",
                        [DbQueryParameter.Create("Name", name!.Trim()), DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("GroupId", groupId)],
                        cancellationToken).ConfigureAwait(false);
                }

                lastGroupId = rows[^1].GroupId;
            }
        }
    }
}

/// <summary>
/// 2.3.1: the upper-case key of every common group is made again from its key.
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_3_1_0 : SqlActivityReportDbVersionUpdater
{
    private readonly string _keyColumnName;

    public SqlActivityReportDbVersionUpdater_2_3_1_0(string keyColumnName) : base(new Version(2, 3, 1, 0))
    {
        _keyColumnName = keyColumnName;
    }

    protected override Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) =>
        queryable.ExecuteNonQueryAsync($"update {TablePrefix}CommonGroup set UpperKey = upper({_keyColumnName})", null, cancellationToken);
}

/// <summary>
/// 2.4: the ActivityByHour table is made again: emptied, filled with the hours of activities that
/// touch at most two hours in one statement, then with every hour of the longer ones.
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_4_0_0 : SqlActivityReportDbVersionUpdater
{
    public SqlActivityReportDbVersionUpdater_2_4_0_0() : base(new Version(2, 4, 0, 0))
    {
    }

    public string? DeleteTableContentsScript { get; protected set; }

    public string? CreateGetInsertAllSingleHourActivitiesScript { get; protected set; }

    /// <summary>Batch size to the SQL reading StartLocalTime, EndLocalTime, ActivityId of long activities of @ReportId after @LastActivityId.</summary>
    public Func<int, string> CreateGetScript { get; protected set; } = null!;

    protected override async Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        if (!string.IsNullOrWhiteSpace(DeleteTableContentsScript))
            await queryable.ExecuteNonQueryAsync(DeleteTableContentsScript, null, cancellationToken).ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(CreateGetInsertAllSingleHourActivitiesScript))
            await queryable.ExecuteNonQueryAsync(CreateGetInsertAllSingleHourActivitiesScript, null, cancellationToken).ConfigureAwait(false);

        var table = ActivityReportTables.ActivityTimeTable(TablePrefix);
        foreach (var reportId in await GetReportIdsAsync(queryable, cancellationToken).ConfigureAwait(false))
        {
            var lastActivityId = 0;
            while (true)
            {
                var rows = await queryable.QueryAsync(CreateGetScript(BatchSize),
                    [DbQueryParameter.Create("ReportId", reportId), DbQueryParameter.Create("LastActivityId", lastActivityId)],
                    r => (Start: r.GetDateTime(0), End: r.GetDateTime(1), ActivityId: Convert.ToInt32(r.GetValue(2))),
                    cancellationToken).ConfigureAwait(false);
                if (rows.Length == 0)
                    break;

                var hourRows = rows
                    .SelectMany(a => ActivityHours.GetHours(a.Start, a.End).Select(h => DbRow.Create(reportId, h, a.ActivityId)))
                    .ToArray();
                await queryable.InsertRowsAsync(table, hourRows, cancellationToken).ConfigureAwait(false);
                lastActivityId = rows[^1].ActivityId;
            }
        }
    }
}

/// <summary>
/// 2.4.1: summary rows of reports that no longer exist are removed.
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_4_1_0 : SqlActivityReportDbVersionUpdater
{
    public SqlActivityReportDbVersionUpdater_2_4_1_0() : base(new Version(2, 4, 1, 0))
    {
    }

    protected override Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) =>
        queryable.ExecuteNonQueryAsync(
            $"delete from {TablePrefix}TimelineSummary where ReportId not in (select ReportId from {TablePrefix}Timeline)",
            null, cancellationToken);
}

/// <summary>
/// 2.4.2: the upper-case key of every common group list is made again from its key.
/// </summary>
public class SqlActivityReportDbVersionUpdater_2_4_2_0 : SqlActivityReportDbVersionUpdater
{
    private readonly string _keyColumnName;

    public SqlActivityReportDbVersionUpdater_2_4_2_0(string keyColumnName) : base(new Version(2, 4, 2, 0))
    {
        _keyColumnName = keyColumnName;
    }

    protected override Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken) =>
        queryable.ExecuteNonQueryAsync($"update {TablePrefix}CommonGroupList set UpperKey = upper({_keyColumnName})", null, cancellationToken);
}

/// <summary>
/// 2.5: the TimelineSummary table is filled: per report its first and last activity, and its first
/// and last active activity.
/// </summary>
public abstract class SqlActivityReportDbVersionUpdater_2_5_0_0 : SqlActivityReportDbVersionUpdater
{
    protected SqlActivityReportDbVersionUpdater_2_5_0_0(string upgradeScript) : base(new Version(2, 5, 0, 0))
    {
        UpgradeScript = upgradeScript;
    }

    /// <summary>The SQL of the first or last (active) activity of @ReportId.</summary>
    protected abstract string GetActivitySql(ActivityQuery query);

    /// <summary>
    /// The SQL of up to sampleSize first or last activities of every report at once, or null when
    /// the database can't do that; then each report is read on its own.
    /// </summary>
    protected abstract string? GetActivitiesSql(IDatabaseQueryable queryable, int sampleSize, ActivityOrder activityOrder);

    protected override async Task UpgradeDataAsync(IDatabaseQueryable queryable, CancellationToken cancellationToken)
    {
        var table = ActivityReportTables.TimelineSummaryTable(TablePrefix);
        foreach (var reportId in await GetReportIdsAsync(queryable, cancellationToken).ConfigureAwait(false))
        {
            var first = await ReadAsync(new ActivityQuery(false, ActivityOrder.Asc)).ConfigureAwait(false);
            if (first == null)
                continue;
            var last = await ReadAsync(new ActivityQuery(false, ActivityOrder.Desc)).ConfigureAwait(false);
            var activeFirst = await ReadAsync(new ActivityQuery(true, ActivityOrder.Asc)).ConfigureAwait(false);
            var activeLast = await ReadAsync(new ActivityQuery(true, ActivityOrder.Desc)).ConfigureAwait(false);

            await queryable.ExecuteNonQueryAsync($"delete from {table.Name} where ReportId = @ReportId",
                [DbQueryParameter.Create("ReportId", reportId)], cancellationToken).ConfigureAwait(false);
            await queryable.InsertRowsAsync(table,
            [
                DbRow.Create(reportId,
                    first.Value.ActivityId, first.Value.StartLocal, first.Value.StartUtc,
                    last?.ActivityId, last?.EndLocal, last?.EndUtc,
                    activeFirst?.ActivityId, activeFirst?.StartLocal, activeFirst?.StartUtc,
                    activeLast?.ActivityId, activeLast?.EndLocal, activeLast?.EndUtc)
            ], cancellationToken).ConfigureAwait(false);

            async Task<(int ActivityId, DateTime StartLocal, DateTime StartUtc, DateTime EndLocal, DateTime EndUtc)?> ReadAsync(ActivityQuery query)
            {
                var rows = await queryable.QueryAsync(GetActivitySql(query), [DbQueryParameter.Create("ReportId", reportId)],
                    r => (Convert.ToInt32(r.GetValue(0)), r.GetDateTime(1), r.GetDateTime(2), r.GetDateTime(3), r.GetDateTime(4)),
                    cancellationToken).ConfigureAwait(false);
                return rows.Length == 0 ? null : rows[0];
            }
        }
    }
}

/// <summary>
/// 2.6: schema change; the key column name is the database's way to write "Key".
/// </summary>
public abstract class SqlActivityReportDbVersionUpdater_2_6_0_0 : SqlActivityReportDbVersionUpdater
{
    protected SqlActivityReportDbVersionUpdater_2_6_0_0(string keyColumnName, string upgradeScript) : base(new Version(2, 6, 0, 0))
    {
        KeyColumnName = keyColumnName;
        UpgradeScript = upgradeScript;
    }

    protected string KeyColumnName { get; }
}

/// <summary>
/// The clock hours an activity touches: every hour from the hour of its start to the hour of its
/// end, where an end exactly on the hour does not count that hour (10:30-11:00 gives 10 only).
/// </summary>
public static class ActivityHours
{
    public static IEnumerable<DateTime> GetHours(DateTime start, DateTime end)
    {
        var hour = new DateTime(start.Year, start.Month, start.Day, start.Hour, 0, 0, start.Kind);
        var lastMoment = end > start ? end.AddTicks(-1) : start;
        for (; hour <= lastMoment; hour = hour.AddHours(1))
            yield return hour;
    }
}
