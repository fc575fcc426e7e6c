using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.Scoro.DataAccess.Models;
using CyveTor.Server.Plugins.Scoro.Reporting.Database;
using CyveTor.Server.Plugins.Scoro.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.Scoro.Sync.Update;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.Scoro.Reporting;

/// <summary>
/// Writes a report of each sync (the time entries created, updated and deleted, and the tagged time
/// that found no Scoro task) and reads the reports back for the web app.
/// </summary>
public class SyncReportService
{
    private readonly ILogger<SyncReportService> _logger;
    private readonly ScoroSyncReportDatabase _syncReportDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;

    private const int DayLimit = 31;

    public SyncReportService(ILogger<SyncReportService> logger, ScoroSyncReportDatabase syncReportDatabase, IUserDatabase userDatabase, TranslationCache translationCache)
    {
        _logger = logger;
        _syncReportDatabase = syncReportDatabase;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
    }

    /// <summary>
    /// A sync with neither updates nor missing time writes no report. Reports sent more than
    /// DayLimit days ago are deleted first.
    /// </summary>
    public async Task WriteSyncReportAndSave(ScoroUpdateReport[] updates, TagDaySummary[] missing, ScoroTask[] scoroTasks,
        Dictionary<int, ScoroReportUser> scoroUsersByServerUserId, DateTime syncStartUtcTime, DateTime syncEndUtcTime,
        CancellationToken cancellationToken = default)
    {
        if (updates.IsNullOrEmpty() && missing.IsNullOrEmpty())
        {
            return;
        }

        var utcReportDayLimit = Clock.DateTimeUtcNow().AddDays(-DayLimit);
        foreach (var oldReport in (await _syncReportDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                     .Where(r => r.SentUtcTime is not null && r.SentUtcTime < utcReportDayLimit))
        {
            await _syncReportDatabase.DeleteAsync(oldReport.Id, CancellationToken.None).ConfigureAwait(false);
        }

        var users = await _userDatabase.GetUsersAsync(cancellationToken, scoroUsersByServerUserId.Keys.ToArray()).ConfigureAwait(false);
        var cyveTorUsersById = users.ToDictionary(u => u.UserId, u => new CyveTorUser(u.UserId, u.Username));
        // Updates and missing time carry the Scoro user id, so the users are keyed by it.
        var usersByScoroId = scoroUsersByServerUserId.ToDictionary(x => x.Value.UserId, x => (ScoroUser: x.Value, CyveTorUser: cyveTorUsersById[x.Key]));
        var tasksById = scoroTasks.DistinctBy(t => t.EventId).ToDictionary(t => t.EventId);

        var items = updates.Select(update =>
            {
                var timeEntry = update.Update.Before ?? update.Update.After!;
                var (scoroUser, cyveTorUser) = usersByScoroId[timeEntry.UserId];
                return new ScoroSyncReportItem(scoroUser, cyveTorUser,
                    tasksById.TryGetValue(timeEntry.EventId, out var task) ? $"{task.ProjectName} - {task.EventName}" : $"#{timeEntry.EventId}",
                    timeEntry.EventId,
                    timeEntry.StartDateTime.ToDateOnly(),
                    update.Update.Before?.Duration,
                    update.Update.After?.Duration,
                    update.Exception?.ToString(),
                    update.SyncUtcTime);
            })
            // Missing time never reached Scoro: its duration is the old one, and an exception marks it as an error.
            .Concat(missing.Select(m => new ScoroSyncReportItem(usersByScoroId[m.ScoroUserId].ScoroUser, usersByScoroId[m.ScoroUserId].CyveTorUser,
                m.Tag, m.ScoroTaskId, m.Date, m.Duration, null, new Exception("Task not found in Scoro").ToString(), Clock.DateTimeUtcNow())))
            .ToArray();

        foreach (var item in items)
        {
            _logger.LogInformation($"{(item.Exception == null ? "OK" : "Error")} Sync time: {item.SyncUtcTime}, User: {item.CyveTorUser.UserId}; " +
                                   $"Tag: {item.Tag}, EventId: {item.EventId}, Date: {item.Date}, Old Duration: {item.OldDuration}, " +
                                   $"New Duration: {item.NewDuration}, Exception: {item.Exception}");
        }

        await _syncReportDatabase.SaveAsync(ScoroSyncReport.CreateNew(items, syncStartUtcTime, syncEndUtcTime), cancellationToken).ConfigureAwait(false);
    }

    public async Task<SyncReportsModel> GetSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var syncReports = await _syncReportDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (syncReports.IsNullOrEmpty())
        {
            return new SyncReportsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        return new SyncReportsModel(
            new SynReportsTranslationsModel(
                translation.Mapper["scoro.syncStartTimeUtc"],
                translation.Mapper["scoro.syncEndTimeUtc"],
                translation.Mapper["scoro.syncDurationInSeconds"],
                translation.Mapper["scoro.syncNumberOfTags"],
                translation.Mapper["scoro.noOfErrors"]),
            syncReports.Select(x => new SyncReportModel(x.Id,
                    x.SyncStartUtcTime,
                    x.SyncEndUtcTime,
                    TimeSpanSeconds.FromSeconds((long)(x.SyncEndUtcTime - x.SyncStartUtcTime).TotalSeconds),
                    x.SyncReportItems.Length,
                    x.SyncReportItems.Count(static i => i.Exception is not null)))
                .ToArray());
    }

    public async Task<SyncReportItemsModel> GetSyncReportItemsAsync(int id, CancellationToken cancellationToken = default)
    {
        var report = await _syncReportDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (report == null)
        {
            return new SyncReportItemsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        return new SyncReportItemsModel(
            new SyncReportItemsTranslationsModel(
                translation.Mapper["scoro.scoroUser"],
                translation.Mapper["scoro.cyveTorUser"],
                translation.Mapper["scoro.scoroTask"],
                translation.Mapper["scoro.tagDate"],
                translation.Mapper["scoro.oldDuration"],
                translation.Mapper["scoro.newDuration"],
                translation.Mapper["scoro.syncUtcTime"],
                translation.Mapper["scoro.syncStatus"],
                translation.Mapper["scoro.syncOk"],
                translation.Mapper["scoro.syncError"]),
            report.SyncReportItems.Select(x => new SyncReportItemModel(
                    $"{x.ScoroUser.Username} [#{x.ScoroUser.UserId}]",
                    x.CyveTorUser.Username,
                    $"{x.Tag}[#{x.EventId}]",
                    x.Date,
                    x.OldDuration,
                    x.NewDuration,
                    x.Exception,
                    x.SyncUtcTime))
                .ToArray());
    }
}
