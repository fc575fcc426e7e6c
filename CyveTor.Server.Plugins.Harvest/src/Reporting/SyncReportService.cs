/*
 * Turns the results of one sync run into a stored report and reads stored reports back as view
 * models with translated labels. WriteSyncReportAndSaveAsync first deletes old reports, then
 * merges the update results and the missing tag-day summaries into one item array, logs each item,
 * and saves them as a new report. GetSyncReportsAsync returns one summary row per stored report,
 * and GetSyncReportItemsAsync returns the item rows of a single report. The class holds only its
 * injected dependencies, so calls need no particular order.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Harvest.Reporting.Database;
using CyveTor.Server.Plugins.Harvest.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Harvest.Sync.Update;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Harvest.Reporting;

public class SyncReportService
{
    private readonly ILogger<SyncReportService> _logger;
    private readonly HarvestSyncReportDatabase _syncReportDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;

    /// <summary>
    /// Maximum age in days of a kept report, measured against its SentUtcTime; reports with no sent
    /// time are never pruned by this limit.
    /// </summary>
    private const int DayLimit = 31;

    public SyncReportService(ILogger<SyncReportService> logger,
        HarvestSyncReportDatabase syncReportDatabase,
        IUserDatabase userDatabase,
        TranslationCache translationCache)
    {
        _logger = logger;
        _syncReportDatabase = syncReportDatabase;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
    }

    /// <summary>
    /// Runs in a fixed order: prune, build items, log, save. Every user id in the update entries
    /// and summaries must be a Harvest user id present in the dictionary, and every server id key
    /// must be returned by the user database, or building the items throws before anything is
    /// saved.
    /// </summary>
    public async Task WriteSyncReportAndSaveAsync(HarvestUpdateReport[] syncReports,
        TagDaySummary[] missing,
        Dictionary<int, HarvestReportUser> harvestUsersByServerUserId,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime,
        CancellationToken cancellationToken = default)
    {
        // With nothing to report the method returns early, so old reports are also not pruned on
        // such runs.
        if (syncReports.IsNullOrEmpty() && missing.IsNullOrEmpty())
        {
            return;
        }

        // Pruning happens before the new report is saved, so the new report is never among those
        // checked for deletion.
        await DeleteOldSyncReports(cancellationToken)
            .ConfigureAwait(false);

        var syncReportItems = await CreateSyncReportItems(syncReports,
            missing,
            harvestUsersByServerUserId,
            cancellationToken)
            .ConfigureAwait(false);

        WriteToLogger(syncReportItems);

        var syncReport = HarvestSyncReport.CreateNew(syncReportItems, syncStartUtcTime, syncEndUtcTime);

        await _syncReportDatabase.SaveAsync(syncReport, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// With DayLimit 31, a report sent 32 days ago is deleted and one sent 30 days ago is kept.
    /// </summary>
    private async Task DeleteOldSyncReports(CancellationToken cancellationToken = default)
    {
        var utcReportDayLimit = Clock.DateTimeUtcNow()
            .AddDays(-DayLimit);
        var syncReports = await _syncReportDatabase.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);
        // The filtered list is copied into an array so that deletes do not run while the query
        // over the fetched reports is still being enumerated.
        var syncReportsArray = syncReports
            .Where(r => r.SentUtcTime is not null && r.SentUtcTime < utcReportDayLimit)
            .ToArray();

        foreach (var syncReport in syncReportsArray)
        {
            // Deletes ignore the caller's token, so once the list is fetched every selected report
            // is removed even if the caller cancels.
            await _syncReportDatabase.DeleteAsync(syncReport.Id, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the items from the update results first, followed by the items for missing
    /// summaries, each resolved to both a Harvest user and a server user.
    /// </summary>
    private async Task<HarvestSyncReportItem[]> CreateSyncReportItems(HarvestUpdateReport[] syncReports,
        TagDaySummary[] missing,
        Dictionary<int, HarvestReportUser> harvestUsersByServerUserId,
        CancellationToken cancellationToken = default)
    {
        List<HarvestSyncReportItem> reportItems = [];

        var userIds = harvestUsersByServerUserId.Keys.ToArray();

        // Retrieve also CyveTor username for the report.
        var usersArray = await _userDatabase.GetUsersAsync(cancellationToken, userIds);
        // ToDictionary throws if the user database returns the same user id twice.
        var cyveTorUsersWithNameById = usersArray.ToDictionary(x => x.UserId,
            u => new CyveTorUser(u.UserId, u.Username));

        // Re-keys the users by Harvest user id, because update entries and summaries carry only
        // that id. The indexer throws if a server id was not returned by the user database, and
        // two server ids mapped to one Harvest user id throw on the duplicate key.
        var serverUsersByHarvestUserId = harvestUsersByServerUserId
            .ToDictionary(x => x.Value.UserId,
                x => (HarvestUser: x.Value, CyveTorUser: cyveTorUsersWithNameById[x.Key]));

        if (!syncReports.IsNullOrEmpty())
        {
            reportItems.AddRange(syncReports.Select(x =>
            {
                // The pre-update entry is preferred, so user, tag, project, task and date come
                // from Before whenever it exists and from After only when it does not.
                var timeEntry = x.Update.Before ?? x.Update.After;
                var (harvestUser, cyveTorUser) = serverUsersByHarvestUserId[timeEntry.UserId];
                var calculatedTag = TagText(timeEntry.ProjectName, timeEntry.TaskName, timeEntry.Billable);
                var harvestProjectId = timeEntry.ProjectId;
                var taskId = timeEntry.TaskId;
                var date = timeEntry.SpentDate;
                // Hours go through TimeSpan, then the minutes type, then the seconds type. A side
                // that is absent gives a null duration, so an update without Before has only a new
                // duration.
                var oldDuration = x.Update.Before is not null
                    ? (Oblatix.CyveTor.Shared.Time.TimeSpanSeconds)(Oblatix.CyveTor.Shared.Time.TimeSpanMinutes)TimeSpan.FromHours(x.Update.Before.Hours)
                    : (Oblatix.CyveTor.Shared.Time.TimeSpanSeconds?)null;
                var newDuration = x.Update.After is not null
                    ? (Oblatix.CyveTor.Shared.Time.TimeSpanSeconds)(Oblatix.CyveTor.Shared.Time.TimeSpanMinutes)TimeSpan.FromHours(x.Update.After.Hours)
                    : (Oblatix.CyveTor.Shared.Time.TimeSpanSeconds?)null;
                // A null exception marks the item as OK. WriteToLogger and the error count in
                // GetSyncReportsAsync both test exactly this.
                var exception = x.Exception?.ToString();
                var syncUtcTime = x.SyncUtcTime;

                return new HarvestSyncReportItem(
                    harvestUser,
                    cyveTorUser,
                    calculatedTag,
                    harvestProjectId,
                    taskId,
                    date,
                    oldDuration,
                    newDuration,
                    exception,
                    syncUtcTime);
            }));
        }

        if (!missing.IsNullOrEmpty())
        {
            // Missing entries never existed in Harvest, so the old duration holds the CyveTor
            // duration, the new duration is null, and a synthetic exception marks the item as an
            // error so it counts in the error total. Null project or task ids become 0.
            reportItems.AddRange(missing.Select(m => new HarvestSyncReportItem(serverUsersByHarvestUserId[m.HarvestUserId].HarvestUser,
                serverUsersByHarvestUserId[m.HarvestUserId].CyveTorUser, 
                m.Tag,
                m.ProjectId.GetValueOrDefault(), 
                m.TaskId.GetValueOrDefault(),
                m.Date, 
                m.Duration,
                null, 
                new Exception("Task not found in Harvest").ToString(), 
                Clock.DateTimeUtcNow())));
        }

        return reportItems.ToArray();
    }

    /// <summary>
    /// An unknown id yields a model with null translations and no items rather than an exception.
    /// </summary>
    public async Task<SyncReportItemsModel> GetSyncReportItemsAsync(int id, CancellationToken cancellationToken = default)
    {
        var report = await _syncReportDatabase.GetAsync(id, cancellationToken)
            .ConfigureAwait(false);
        if (report == null!)
        {
            return new SyncReportItemsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
            .ConfigureAwait(false);

        var translationsModel = new SyncReportItemsTranslationsModel(
            translation.Mapper["harvest.harvestUser"],
            translation.Mapper["harvest.cyveTorUser"],
            translation.Mapper["harvest.harvestTask"],
            translation.Mapper["harvest.tagDate"],
            translation.Mapper["harvest.oldDuration"],
            translation.Mapper["harvest.newDuration"],
            translation.Mapper["harvest.syncUtcTime"],
            translation.Mapper["harvest.syncStatus"],
            translation.Mapper["harvest.syncOk"],
            translation.Mapper["harvest.syncError"]);

        // Columns are formatted for display. For example, tag "Web - Design [Billable]" with
        // project 12 and task 34 becomes "Web - Design [Billable][#12;34]", and missing-entry
        // items show 0 for a null project or task.
        var syncReportItemModels = report.SyncReportItems.Select(x => new SyncReportItemModel(
                $"{x.HarvestUser.Email} [#{x.HarvestUser.UserId}]",
                x.CyveTorUser.Username,
                $"{x.Tag}[#{x.ProjectId};{x.TaskId}]",
                x.Date,
                x.OldDuration,
                x.NewDuration,
                x.Exception,
                x.SyncUtcTime))
            .ToArray();

        var result = new SyncReportItemsModel(translationsModel, syncReportItemModels);

        return result;
    }

    /// <summary>
    /// Returns a model with null translations and no rows when the database holds no reports.
    /// </summary>
    public async Task<SyncReportsModel> GetSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var syncReports = await GetAllSyncReportsAsync(cancellationToken)
            .ConfigureAwait(false);
        if (syncReports == null)
        {
            return new SyncReportsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken)
            .ConfigureAwait(false);

        var translationsModel = new SynReportsTranslationsModel(
            translation.Mapper["harvest.syncStartTimeUtc"],
            translation.Mapper["harvest.syncEndTimeUtc"],
            translation.Mapper["harvest.syncDurationInSeconds"],
            translation.Mapper["harvest.syncNumberOfTags"],
            translation.Mapper["harvest.noOfErrors"]!);

        // Duration is truncated to whole seconds, so 90.7 seconds becomes 90. The error count
        // includes items for missing entries because each of them carries an exception.
        var syncReportModel = syncReports.Select(x => new SyncReportModel(x.Id,
                x.SyncStartUtcTime,
                x.SyncEndUtcTime,
                Oblatix.CyveTor.Shared.Time.TimeSpanSeconds.FromSeconds((long)(x.SyncEndUtcTime - x.SyncStartUtcTime).TotalSeconds),
                x.SyncReportItems.Length,
                x.SyncReportItems.Count(static i => i.Exception is not null)))
            .ToArray();

        var result = new SyncReportsModel(translationsModel, syncReportModel);

        return result;
    }

    /// <summary>
    /// An empty result from the database is turned into null so that GetSyncReportsAsync can return
    /// its empty model.
    /// </summary>
    private async Task<HarvestSyncReport[]?> GetAllSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var sentHarvestSyncReports = await _syncReportDatabase.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        if (sentHarvestSyncReports.IsNullOrEmpty())
        {
            return null;
        }

        return sentHarvestSyncReports;
    }

    /// <summary>
    /// Writes one Information-level line per item, prefixed "OK" or "Error". Error lines also
    /// include the exception text, and the "ServiceId" label carries the task id.
    /// </summary>
    private void WriteToLogger(HarvestSyncReportItem[] reportItems)
    {
        foreach (var reportItem in reportItems)
        {
            // Only the CyveTor user id is logged, not the Harvest user or any username.
            var serverUserId = reportItem.CyveTorUser.UserId;

            if (reportItem.Exception == null)
            {
                _logger.LogInformation("OK " +
                                       $"Sync time: {reportItem.SyncUtcTime}, " +
                                       $"User: CyveTorUsers: {serverUserId};" +
                                       $"Tag: {reportItem.Tag}, " +
                                       $"ProjectId: {reportItem.ProjectId}, " +
                                       $"ServiceId: {reportItem.TaskId}, " +
                                       $"Date: {reportItem.Date}, " +
                    $"Old Duration: {reportItem.OldDuration}," +
                    $"New Duration: {reportItem.NewDuration},");
            }
            else
            {
                _logger.LogInformation("Error " +
                                       $"Sync time: {reportItem.SyncUtcTime}, " +
                                       $"User: CyveTorUsers: {serverUserId};" +
                                       $"Tag: {reportItem.Tag}, " +
                                       $"ProjectId: {reportItem.ProjectId}, " +
                                       $"ServiceId: {reportItem.TaskId}, " +
                                       $"Date: {reportItem.Date}, " +
                    $"Old Duration: {reportItem.OldDuration}," +
                    $"New Duration: {reportItem.NewDuration}," +
                    $"Exception: {reportItem.Exception}");
            }
        }
    }

    /// <summary>
    /// Project "Web" and task "Design" give "Web - Design [Billable]" when billable, and "Web -
    /// Design" otherwise.
    /// </summary>
    private static string TagText(string projectName, string taskName, bool billable)
    {
        var billableText = billable ? " [Billable]" : "";

        return projectName + " - " + taskName + billableText;
    }
}
