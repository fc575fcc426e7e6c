using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.FreshBooks.DataAccess.Models;
using CyveTor.Server.Plugins.FreshBooks.Reporting.Database;
using CyveTor.Server.Plugins.FreshBooks.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.FreshBooks.Sync.Update;
using Microsoft.Extensions.Logging;

namespace CyveTor.Server.Plugins.FreshBooks.Reporting;

/// <summary>
/// Writes a report of each sync (the time entries created, updated and deleted, and the tagged time
/// that found no project or service) and reads the reports back for the web app.
/// </summary>
public class SyncReportService
{
    private readonly ILogger<SyncReportService> _logger;
    private readonly FreshBooksSyncReportDatabase _syncReportDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;

    private const int DayLimit = 31;

    public SyncReportService(ILogger<SyncReportService> logger,
        FreshBooksSyncReportDatabase syncReportDatabase,
        IUserDatabase userDatabase,
        TranslationCache translationCache)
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
    public async Task WriteSyncReportAndSaveAsync(FreshBooksUpdateReport[] updates,
        TagDaySummary[] missing,
        Dictionary<ProjectServiceIdsKey, ProjectAndService> projectAndServicesById,
        Dictionary<int, FreshBooksReportUser> freshBooksUsersByServerUserId,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime,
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

        var items = await CreateSyncReportItemsAsync(updates, missing, projectAndServicesById, freshBooksUsersByServerUserId, cancellationToken).ConfigureAwait(false);
        foreach (var item in items)
        {
            _logger.LogInformation($"{(item.Exception == null ? "OK" : "Error")} Sync time: {item.SyncUtcTime}, User: {item.CyveTorUser.UserId}; " +
                                   $"Tag: {item.Tag}, ProjectId: {item.ProjectId}, ServiceId: {item.ServiceId}, Date: {item.Date}, " +
                                   $"Old Duration: {item.OldDuration}, New Duration: {item.NewDuration}, Exception: {item.Exception}");
        }

        await _syncReportDatabase.SaveAsync(FreshBooksSyncReport.CreateNew(items, syncStartUtcTime, syncEndUtcTime), cancellationToken).ConfigureAwait(false);
    }

    private async Task<FreshBooksSyncReportItem[]> CreateSyncReportItemsAsync(FreshBooksUpdateReport[] updates,
        TagDaySummary[] missing,
        Dictionary<ProjectServiceIdsKey, ProjectAndService> projectAndServicesById,
        Dictionary<int, FreshBooksReportUser> freshBooksUsersByServerUserId,
        CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetUsersAsync(cancellationToken, freshBooksUsersByServerUserId.Keys.ToArray()).ConfigureAwait(false);
        var cyveTorUsersById = users.ToDictionary(u => u.UserId, u => new CyveTorUser(u.UserId, u.Username));
        // Updates and missing time carry the FreshBooks identity id, so the users are keyed by it.
        var usersByFreshBooksId = freshBooksUsersByServerUserId
            .ToDictionary(x => x.Value.UserId, x => (FreshBooksUser: x.Value, CyveTorUser: cyveTorUsersById[x.Key]));

        var items = new List<FreshBooksSyncReportItem>();
        foreach (var update in updates ?? [])
        {
            // Created entries have no Before and deleted ones no After; the side that exists gives
            // the user, project, service and day.
            var timeEntry = update.Update.Before ?? update.Update.After!;
            var (freshBooksUser, cyveTorUser) = usersByFreshBooksId[timeEntry.IdentityId];
            items.Add(new FreshBooksSyncReportItem(
                freshBooksUser,
                cyveTorUser,
                TagText(projectAndServicesById, timeEntry.ProjectId, timeEntry.ServiceId),
                timeEntry.ProjectId,
                timeEntry.ServiceId,
                DateOnly.FromDateTime(timeEntry.StartedAt),
                update.Update.Before is { } before ? TimeSpanSeconds.FromSeconds(before.DurationInSeconds) : null,
                update.Update.After is { } after ? TimeSpanSeconds.FromSeconds(after.DurationInSeconds) : null,
                update.Exception?.ToString(),
                update.SyncUtcTime));
        }

        // Missing time never reached FreshBooks: its duration is the old one, and an exception marks
        // the item as an error.
        items.AddRange((missing ?? []).Select(m => new FreshBooksSyncReportItem(
            usersByFreshBooksId[m.FreshBooksUserId].FreshBooksUser,
            usersByFreshBooksId[m.FreshBooksUserId].CyveTorUser,
            m.Tag,
            m.ProjectId.GetValueOrDefault(),
            m.ServiceId,
            m.Date,
            m.Duration,
            null,
            new Exception("Project or service not found in FreshBooks").ToString(),
            Clock.DateTimeUtcNow())));

        return items.ToArray();
    }

    public async Task<SyncReportItemsModel> GetSyncReportItemsAsync(int id, CancellationToken cancellationToken = default)
    {
        var report = await _syncReportDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);
        if (report == null)
        {
            return new SyncReportItemsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var translationsModel = new SyncReportItemsTranslationsModel(
            translation.Mapper["freshBooks.freshBooksUser"],
            translation.Mapper["freshBooks.cyveTorUser"],
            translation.Mapper["freshBooks.freshBooksService"],
            translation.Mapper["freshBooks.tagDate"],
            translation.Mapper["freshBooks.oldDuration"],
            translation.Mapper["freshBooks.newDuration"],
            translation.Mapper["freshBooks.syncUtcTime"],
            translation.Mapper["freshBooks.syncStatus"],
            translation.Mapper["freshBooks.syncOk"],
            translation.Mapper["freshBooks.syncError"]);

        var itemModels = report.SyncReportItems.Select(x => new SyncReportItemModel(
                $"{x.FreshBooksUser.Email} [#{x.FreshBooksUser.UserId}]",
                x.CyveTorUser.Username,
                $"{x.Tag}[#{x.ProjectId};{x.ServiceId}]",
                x.Date,
                x.OldDuration,
                x.NewDuration,
                x.Exception,
                x.SyncUtcTime))
            .ToArray();

        return new SyncReportItemsModel(translationsModel, itemModels);
    }

    public async Task<SyncReportsModel> GetSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var syncReports = await _syncReportDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        if (syncReports.IsNullOrEmpty())
        {
            return new SyncReportsModel(null, []);
        }

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var translationsModel = new SynReportsTranslationsModel(
            translation.Mapper["freshBooks.syncStartTimeUtc"],
            translation.Mapper["freshBooks.syncEndTimeUtc"],
            translation.Mapper["freshBooks.syncDurationInSeconds"],
            translation.Mapper["freshBooks.syncNumberOfTags"],
            translation.Mapper["freshBooks.noOfErrors"]);

        var reportModels = syncReports.Select(x => new SyncReportModel(x.Id,
                x.SyncStartUtcTime,
                x.SyncEndUtcTime,
                TimeSpanSeconds.FromSeconds((long)(x.SyncEndUtcTime - x.SyncStartUtcTime).TotalSeconds),
                x.SyncReportItems.Length,
                x.SyncReportItems.Count(static i => i.Exception is not null)))
            .ToArray();

        return new SyncReportsModel(translationsModel, reportModels);
    }

    /// <summary>
    /// "Project - Service" as FreshBooks names them, or the project alone for time without a service.
    /// </summary>
    private static string TagText(Dictionary<ProjectServiceIdsKey, ProjectAndService> projectAndServicesById, int projectId, int? serviceId) =>
        projectAndServicesById.TryGetValue(new ProjectServiceIdsKey(projectId, serviceId), out var projectAndService)
            ? projectAndService.Service is null ? projectAndService.Project.Title : $"{projectAndService.Project.Title} - {projectAndService.Service.Name}"
            : $"#{projectId};{serviceId}";
}
