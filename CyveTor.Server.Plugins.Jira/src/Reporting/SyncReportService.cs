/*
 * Persists, reads and prunes Jira sync reports. WriteSyncReportAndSaveAsync turns one sync run's
 * worklog updates and unmatched day summaries into report items, logs each item and saves them all
 * as a single JiraSyncReport. Every call to it first deletes reports that were sent more than
 * DayLimit days ago. The read methods turn stored reports into view models, paired with column
 * labels from the translation cache, and GetNewSyncReports returns the reports not yet marked as
 * sent. All data lives in the injected report and user databases; the service keeps no state of
 * its own between calls.
 */
using CyveTor.Server.Plugins.Jira.DataAccess.Models;
using CyveTor.Server.Plugins.Jira.Reporting.Database;
using CyveTor.Server.Plugins.Jira.Reporting.EmailReports;
using CyveTor.Server.Plugins.Jira.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Jira.Sync.Update;
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTorUser = CyveTor.Server.Plugins.Jira.Reporting.EmailReports.CyveTorUser;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Jira.Reporting;

public class SyncReportService(
    ILogger<SyncReportService> logger,
    JiraSyncReportDatabase syncReportDatabase,
    IUserDatabase userDatabase,
    TranslationCache translationCache)
{
    /// <summary>
    /// Age in days, counted from SentUtcTime, after which a sent report is deleted.
    /// </summary>
    private const int DayLimit = 31;

    /// <summary>
    /// Returns null rather than an empty array when every stored report already has SentUtcTime
    /// set, or when none exist.
    /// </summary>
    public async Task<JiraSyncReport[]?> GetNewSyncReports(CancellationToken cancellationToken = default)
    {
        var reports = (await syncReportDatabase.GetAllAsync(cancellationToken)
                .ConfigureAwait(false))
            .Where(r => !r.SentUtcTime.HasValue)
            .ToArray();

        return reports.IsNullOrEmpty()
            ? null
            : reports;
    }

    /// <summary>
    /// With no stored reports, the translations are null and the list is empty, so callers must
    /// handle a null translations model.
    /// </summary>
    public async Task<SyncReportsModel> GetSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var reports = await GetAllSyncReports(cancellationToken)
            .ConfigureAwait(false);
        if (reports is null)
        {
            return new SyncReportsModel(null, []);
        }

        // Looks up column labels by their "jira.*" keys in the translation mapper.
        var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var translations = new SynReportsTranslationsModel(
            SyncStartTimeTranslation: translation.Mapper["jira.syncStartTimeUtc"],
            SyncEndTimeTranslation: translation.Mapper["jira.syncEndTimeUtc"],
            SyncDurationInSecondsTranslation: translation.Mapper["jira.syncDurationInSeconds"],
            NoOfTimeEntriesTranslation: translation.Mapper["jira.syncNumberOfTags"],
            NoOfErrorsTranslations: translation.Mapper["jira.noOfErrors"]);

        var syncReports = reports
            .Select(x => new SyncReportModel(
                x.Id,
                x.SyncStartUtcTime,
                x.SyncEndUtcTime,
                TimeSpanSeconds.FromSeconds((long)(x.SyncEndUtcTime - x.SyncStartUtcTime).TotalSeconds),
                x.SyncReportItems.Length,
                x.SyncReportItems.Count(i => i.Exception != null)))
            .ToArray();

        return new SyncReportsModel(translations, syncReports);
    }

    /// <summary>
    /// An unknown id gives null translations and no items, in the same shape as the empty case of
    /// GetSyncReportsAsync.
    /// </summary>
    public async Task<SyncReportItemsModel> GetSyncReportItemsAsync(int id,
        CancellationToken cancellationToken = default)
    {
        var report = await syncReportDatabase.GetAsync(id, cancellationToken)
            .ConfigureAwait(false);

        if (report is null)
        {
            return new SyncReportItemsModel(null, []);
        }

        var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        var translations = new SyncReportItemsTranslationsModel(
            ConnectionUsernameColumnName: translation.Mapper["jira.jiraUser"],
            CyveTorUsernameColumnName: translation.Mapper["jira.cyveTorUser"],
            TimeEntryEntityColumnName: translation.Mapper["jira.issueKey"],
            TimeEntryDateColumnName: translation.Mapper["jira.tagDate"],
            OldDurationColumnName: translation.Mapper["jira.oldDuration"],
            NewDurationColumnName: translation.Mapper["jira.newDuration"],
            SyncUtcTimeColumnName: translation.Mapper["jira.syncUtcTime"],
            SyncStatusColumnName: translation.Mapper["jira.syncStatus"],
            SyncStatusOk: translation.Mapper["jira.syncOk"],
            SyncStatusError: translation.Mapper["jira.syncError"]);

        var syncReports = report.SyncReportItems
            .Select(x =>
            {
                // Shows the Jira user as "DisplayName (AccountId)" so that users with the same
                // display name can be told apart.
                var jiraUser = $"{x.JiraUser.DisplayName} ({x.JiraUser.AccountId})";
                var cyveTorUser = x.CyveTorUser.Username;
                var issueKey = x.IssueKey ?? "";
                // Converts the stored duration to TimeSpanSeconds for the view; a null duration
                // stays null and is not turned into zero.
                var oldDuration = x.OldDuration is null ? default(TimeSpanSeconds?) : (TimeSpanSeconds)x.OldDuration.Value;
                var newDuration = x.NewDuration is null ? default(TimeSpanSeconds?) : (TimeSpanSeconds)x.NewDuration.Value;

                return new SyncReportItemModel(
                    ConnectionUsername: jiraUser,
                    CyveTorUsername: cyveTorUser,
                    TimeEntryEntityName: issueKey,
                    Date: x.Date,
                    OldDurationInSeconds: oldDuration,
                    NewDurationInSeconds: newDuration,
                    Exception: x.Exception,
                    SyncUtcTime: x.SyncUtcTime);
            })
            .ToArray();

        return new SyncReportItemsModel(translations, syncReports);
    }

    public async Task DeleteOldSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        // Only reports with a SentUtcTime earlier than this cutoff are deleted; unsent reports are
        // kept however old they are.
        var utcReportDayLimit = Clock.DateTimeUtcNow().AddDays(-DayLimit);
        var allReports = await syncReportDatabase.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        var toDelete = allReports
            .Where(r => r.SentUtcTime.HasValue && r.SentUtcTime < utcReportDayLimit)
            .ToArray();

        foreach (var rep in toDelete)
        {
            // Each delete runs with CancellationToken.None, so once the matching reports have been
            // loaded, cancelling the caller's token does not stop them being deleted.
            await syncReportDatabase.DeleteAsync(rep.Id, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Order of steps: prune old reports, return early if there is nothing to record, build the
    /// items, log them, then save one report that spans syncStartUtcTime to syncEndUtcTime.
    /// </summary>
    public async Task WriteSyncReportAndSaveAsync(JiraUpdateReport[] syncReports, TagDaySummary[] missing,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime, Dictionary<int, JiraUser> jiraUsersByServerUserId,
        CancellationToken cancellationToken = default)
    {
        // Delete old sync reports
        await DeleteOldSyncReportsAsync(cancellationToken)
            .ConfigureAwait(false);

        // Pruning has already happened above, so old reports are still removed even when this run
        // produced no updates and no missing summaries.
        if (syncReports.IsNullOrEmpty() && missing.IsNullOrEmpty())
        {
            return;
        }

        var items = await CreateSyncReportItemsAsync(syncReports, missing, jiraUsersByServerUserId,
                cancellationToken)
            .ConfigureAwait(false);

        WriteToLogger(items);

        var report = JiraSyncReport.CreateNew(items, syncStartUtcTime, syncEndUtcTime);

        await syncReportDatabase.SaveAsync(report, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Like GetNewSyncReports but without the sent filter; it returns null when the database holds
    /// no reports.
    /// </summary>
    private async Task<JiraSyncReport[]?> GetAllSyncReports(CancellationToken cancellationToken = default)
    {
        var reports = await syncReportDatabase.GetAllAsync(cancellationToken)
            .ConfigureAwait(false);

        return reports.IsNullOrEmpty()
            ? null
            : reports;
    }

    private async Task<JiraSyncReportItem[]> CreateSyncReportItemsAsync(JiraUpdateReport[] syncReports,
        TagDaySummary[] missing, Dictionary<int, JiraUser> jiraUsersByServerUserId,
        CancellationToken cancellationToken = default)
    {
        var reportItems = new List<JiraSyncReportItem>();

        // Loads only the server users that appear as keys in jiraUsersByServerUserId.
        var users = await userDatabase.GetUsersAsync(cancellationToken, jiraUsersByServerUserId.Keys.ToArray())
            .ConfigureAwait(false);

        var cyvetorUsersWithNameById = users.ToDictionary(x => x.UserId,
            u => new CyveTorUser(u.UserId, u.Username));

        // Re-keys the user pairs by Jira account id. Every server user id must be among the loaded
        // users, or the indexer throws KeyNotFoundException, and two entries with the same
        // AccountId make ToDictionary throw.
        var serverUsersByJiraAccountId = jiraUsersByServerUserId.ToDictionary(x => x.Value.AccountId,
            x => (jiraUser: x.Value, user: cyvetorUsersWithNameById[x.Key]));

        if (!syncReports.IsNullOrEmpty())
        {
            reportItems.AddRange(syncReports.Select(x =>
            {
                // Prefers the pre-update worklog and falls back to After when Before is null, so
                // the author, issue and date come from the old state whenever it exists.
                Worklog timeEntry = x.Update.Before ?? x.Update.After;
                // The worklog author's account id must be among the keys built above, or the
                // indexer throws KeyNotFoundException.
                JiraUser jiraUser = serverUsersByJiraAccountId[timeEntry.Author.AccountId].jiraUser;
                CyveTorUser cyvetorUser = serverUsersByJiraAccountId[timeEntry.Author.AccountId].user;
                string issueKey = timeEntry.IssueKey;
                DateOnly date = timeEntry.Started.ToDateOnly();
                // Jira durations arrive in seconds: TimeSpentSeconds 5400 becomes a 90-minute
                // TimeSpan before the cast to TimeSpanMinutes, and a missing side stays null.
                TimeSpanMinutes? oldDuration = x.Update.Before is null
                    ? null
                    : (TimeSpanMinutes)TimeSpan.FromSeconds(x.Update.Before.TimeSpentSeconds);
                TimeSpanMinutes? newDuration = x.Update.After is null
                    ? null
                    : (TimeSpanMinutes)TimeSpan.FromSeconds(x.Update.After.TimeSpentSeconds);

                var syncReportItem = new JiraSyncReportItem(jiraUser, cyvetorUser, issueKey, date,
                    oldDuration, newDuration, x.Exception?.ToString(), x.SyncUtcTime);
                return syncReportItem;
            }));
        }

        if (!missing.IsNullOrEmpty())
        {
            // Each missing summary becomes an error item: its duration is recorded as the old
            // duration, the new duration is null, and the sync time is the moment the item is
            // built rather than a time taken from the run.
            reportItems.AddRange(missing.Select(m => new JiraSyncReportItem(
                serverUsersByJiraAccountId[m.JiraAccountId].jiraUser,
                serverUsersByJiraAccountId[m.JiraAccountId].user,
                m.JiraIssueKey,
                m.Date, m.Duration, null,
                new Exception("Task not found in Jira").ToString(), Clock.DateTimeUtcNow())));
        }

        return reportItems.ToArray();
    }

    private void WriteToLogger(JiraSyncReportItem[] reportItems)
    {
        foreach (var val in reportItems)
        {
            var userId = val.CyveTorUser.UserId;
            // Chooses the "OK" or "Error" prefix by whether the item carries exception text.
            if (val.Exception is null)
            {
                // The whole text, durations and exception included, forms a single log message.
                logger.LogInformation(0,
                    $"OK " +
                    $"Sync time: {val.SyncUtcTime}, " +
                    $"User: CyveTorUsers: {userId};" +
                    $" Jira User: {val.JiraUser.DisplayName}({val.JiraUser.AccountId}), " +
                    $"IssueKey: {val.IssueKey}, " +
                    $"Date: {val.Date}, " +
                    $"Old Duration: {val.OldDuration}," +
                    $"New Duration: {val.NewDuration},");
            }
            else
            {
                // Failed items are also written at Information level, with the same fields plus
                // the exception text added at the end.
                logger.LogInformation(0,
                    $"Error " +
                    $"Sync time: {val.SyncUtcTime}, " +
                    $"User: CyveTorUsers: {userId};" +
                    $" Jira User: {val.JiraUser.DisplayName}({val.JiraUser.AccountId}), " +
                    $"IssueKey: {val.IssueKey}, " +
                    $"Date: {val.Date}, " +
                    $"Old Duration: {val.OldDuration}," +
                    $"New Duration: {val.NewDuration}," +
                    $"Exception: {val.Exception}");
            }
        }
    }
}
