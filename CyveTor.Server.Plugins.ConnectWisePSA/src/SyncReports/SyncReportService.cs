/*
 * Records the outcome of a ConnectWise time-entry sync and reads stored outcomes back for display.
 * WriteSyncReportAndSaveAsync is the write path: it first prunes old sent reports, then turns
 * update results and missing-ticket summaries into report items tied to server users, logs each
 * item, and saves one report covering the sync window. GetSyncReportsAsync and
 * GetSyncReportItemsAsync are the read path: they map stored reports into view models and attach
 * column labels from the translation cache. The class holds no state between calls beyond the
 * injected databases, cache and logger.
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.Update;
using CyveTor.Server.Plugins.ConnectWisePSA.Sync.TagDaySummaries;
using CyveTor.Server.Plugins.ConnectWisePSA.SynReports;
using Oblatix.CyveTor.Server.Plugins.Connections.SyncReports;
using Microsoft.Extensions.Logging;
using Connectwise.Model;
using CyveTor.Server.Plugins.ConnectWisePSA.SyncReports.Database;
using CyveTorUser = CyveTor.Server.Plugins.ConnectWisePSA.SynReports.CyveTorUser;
namespace CyveTor.Server.Plugins.ConnectWisePSA.SyncReports;

public class SyncReportService
{
    private readonly ILogger<SyncReportService> _logger;
    private readonly ConnectWiseSyncReportDatabase _syncReportDatabase;
    private readonly IUserDatabase _userDatabase;
    private readonly TranslationCache _translationCache;
    /// <summary>
    /// Age in days after which a sent report is deleted. With the clock at day 40, the cutoff is
    /// day 9, and reports sent before day 9 are removed.
    /// </summary>
    private const int DayLimit = 31;

    public SyncReportService(ILogger<SyncReportService> logger,
        ConnectWiseSyncReportDatabase syncReportDatabase,
        IUserDatabase userDatabase,
        TranslationCache translationCache)
    {
        _logger = logger;
        _syncReportDatabase = syncReportDatabase;
        _userDatabase = userDatabase;
        _translationCache = translationCache;
    }

    public async Task WriteSyncReportAndSaveAsync(ConnectWiseUpdateReport[] syncReports,
        TagDaySummary[] missing,
        Dictionary<int, string> connectWiseUsersByServerUserId,
        DateTime syncStartUtcTime,
        DateTime syncEndUtcTime,
        CancellationToken cancellationToken = default)
    {
        // When both inputs are null or empty, nothing is pruned or saved, so a sync with nothing
        // to report leaves every stored report as it was.
        if (syncReports.IsNullOrEmpty() && missing.IsNullOrEmpty())
        {
            return;
        }

        // Pruning happens only when a new report is about to be written, not on a timer.
        await DeleteOldSyncReports(cancellationToken).ConfigureAwait(false);

        var reportItems = await CreateSyncReportItems(syncReports, missing, connectWiseUsersByServerUserId, cancellationToken)
            .ConfigureAwait(false);

        // Items are logged before the save, so they still reach the log if SaveAsync throws.
        WriteToLogger(reportItems);

        var report = ConnectWiseSyncReport.CreateNew(reportItems, syncStartUtcTime, syncEndUtcTime);

        await _syncReportDatabase.SaveAsync(report, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task DeleteOldSyncReports(CancellationToken cancellationToken = default)
    {
        // Reports whose SentUtcTime is null are kept whatever their age, and a report is deleted
        // only if it was sent strictly before the cutoff.
        var utcReportDayLimit = Clock.DateTimeUtcNow().AddDays(-DayLimit);
        var oldReports = (await _syncReportDatabase.GetAllAsync(cancellationToken)
                .ConfigureAwait(false))
                .Where(r => r.SentUtcTime != null && r.SentUtcTime < utcReportDayLimit).ToArray();
        foreach (var report in oldReports)
        {
            await _syncReportDatabase.DeleteAsync(report.Id)
                .ConfigureAwait(false);
        }
    }

    private async Task<ConnectWiseSyncReportItem[]> CreateSyncReportItems(ConnectWiseUpdateReport[] syncReports,
        TagDaySummary[] missing,
        Dictionary<int, string> connectWiseUsersByServerUserId,
        CancellationToken cancellationToken = default)
    {
        var reportItems = new List<ConnectWiseSyncReportItem>();

        // Maps each server user id returned by the user database to its id and username.
        // ToDictionary throws if the same UserId comes back twice.
        var connectWiseUserIdentifiers = (await _userDatabase.GetUsersAsync(cancellationToken, connectWiseUsersByServerUserId.Keys.ToArray()))
            .ToDictionary(x => x.UserId, u => new CyveTorUser(u.UserId, u.Username));

        // Reverses the caller's map so that items can be looked up by ConnectWise identifier. This
        // throws if two server users share one identifier, or if a server user id was not returned
        // by the user database.
        var serverUsersByConnectWiseUserIdentifier = connectWiseUsersByServerUserId
            .ToDictionary(x =>  x.Value,
                x => (x.Value, connectWiseUserIdentifiers[x.Key]));

        if (!syncReports.IsNullOrEmpty())
        {
            // Select is lazy, so the lookups and conversions below run during AddRange, and their
            // exceptions surface there. A member identifier that is missing from the map throws
            // KeyNotFoundException.
            var successfulSyncReportItems = syncReports.Select(x =>
            {
                // Before is preferred, and After supplies the member, ticket and date when there
                // was no earlier entry.
                var timeEntry = x.Update.Before ?? x.Update.After;
                var (username, user) = serverUsersByConnectWiseUserIdentifier[timeEntry.Member.Identifier];
                var chargeToType = timeEntry.ChargeToType.ToString();
                var chargeToId = (long?)timeEntry.ChargeToId.Value;
                var tag = TagText(timeEntry);
                var date = DateOnly.FromDateTime(timeEntry.TimeStart);
                // ActualHours is converted to whole seconds with truncation: 1.25 h gives 4500 s,
                // and 0.3333 h gives 1199.88, which becomes 1199 s. A null Before or After leaves
                // the matching duration null.
                var oldDuration = x.Update.Before is null
                    ? (TimeSpanSeconds?)null
                    : TimeSpanSeconds.FromSeconds((long)(x.Update.Before.ActualHours.Value * 3600));
                var newDuration = x.Update.After is null
                    ? (TimeSpanSeconds?)null
                    : TimeSpanSeconds.FromSeconds((long)(x.Update.After.ActualHours.Value * 3600));

                // Exception text is null for a successful update, and the logger and the error
                // count both treat a non-null Exception as an error.
                return new ConnectWiseSyncReportItem(
                    username,
                    user,
                    chargeToType,
                    chargeToId,
                    tag,
                    date,
                    oldDuration,
                    newDuration,
                    x.Exception?.ToString(),
                    x.SyncUtcTime);
            });

            reportItems.AddRange(successfulSyncReportItems);
        }

        if (!missing.IsNullOrEmpty())
        {
            // Each missing summary becomes an error item. Its duration goes in the old-duration
            // slot, the new duration is null, and the item is stamped with the current time. Item1
            // is the ConnectWise identifier, Item2 the server user, and a null ChargeToId becomes
            // 0.
            var missingTicketsAsSyncReportItems = missing.Select(m =>
                new ConnectWiseSyncReportItem(
                    serverUsersByConnectWiseUserIdentifier[m.ConnectWiseUserIdentifier].Item1,
                    serverUsersByConnectWiseUserIdentifier[m.ConnectWiseUserIdentifier].Item2,
                    m.ChargeToType.ToString(),
                    m.ChargeToId.GetValueOrDefault(),
                    m.Tag,
                    m.Date,
                    (TimeSpanSeconds)m.Duration,
                    null,
                    new Exception("Ticket not found in ConnectWise").ToString(), 
                    Clock.DateTimeUtcNow()));

            reportItems.AddRange(missingTicketsAsSyncReportItems);
        }

        return reportItems.ToArray();
    }

    private void WriteToLogger(ConnectWiseSyncReportItem[] reportItems)
    {
        // Each item gives one Information-level entry, whose prefix is chosen by whether Exception
        // is null.
        foreach (var reportItem in reportItems)
        {
            var serverUserId = reportItem.CyveTorUser.UserId;

            if (reportItem.Exception is null)
            {
                _logger.LogInformation("OK " +
                                       $"Sync time: {reportItem.SyncUtcTime}, " +
                                       $@"User: CyveTorUsers: {serverUserId};" +
                                       $@"Tag: {reportItem.Tag}, ProjectId: {reportItem.ChargeToType}, " +
                                       $"ServiceId: {reportItem.TaskId}, " +
                                       $"Date: {reportItem.Date}",
                    $"Old Duration: {reportItem.OldDuration}," +
                    $"New Duration: {reportItem.NewDuration},");
            }
            else
            {
                _logger.LogInformation("Error " +
                                       $"Sync time: {reportItem.SyncUtcTime}, " +
                                       $@"User: CyveTorUsers: {serverUserId};" +
                                       $@"Tag: {reportItem.Tag}, ChargeToType: {reportItem.ChargeToType}, " +
                                       $"TicketId: {reportItem.TaskId}, " +
                                       $"Date: {reportItem.Date}",
                    $"Old Duration: {reportItem.OldDuration}," +
                    $"New Duration: {reportItem.NewDuration}," +
                    $"Exception: {reportItem.Exception}");
            }
        }
    }

    public async Task<SyncReportItemsModel> GetSyncReportItemsAsync(int id,
        CancellationToken cancellationToken = default)
    {
        var report = await _syncReportDatabase.GetAsync(id, cancellationToken).ConfigureAwait(false);

        // An unknown id yields a model with no translation and no items, not an exception.
        if (report == null)
        {
            return new SyncReportItemsModel(null, Array.Empty<SyncReportItemModel>());
        }

        // Labels come from the cache's Mapper for the fixed keys below, one per report-item column
        // plus the OK and error status texts.
        var translations = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        var translation = new SyncReportItemsTranslationsModel(
            translations.Mapper["connectWise.connectWiseUser"],
            translations.Mapper["connectWise.cyveTorUser"],
            translations.Mapper["connectWise.ticket"],
            translations.Mapper["connectWise.tagDate"],
            translations.Mapper["connectWise.oldDuration"],
            translations.Mapper["connectWise.newDuration"],
            translations.Mapper["connectWise.syncUtcTime"],
            translations.Mapper["connectWise.syncStatus"],
            translations.Mapper["connectWise.syncOk"],
            translations.Mapper["connectWise.syncError"]);

        // The ticket column joins the tag with charge-to type and task id, for example "Printer
        // down [ServiceTicket;#1234]". A null ConnectWise username is shown as an empty string.
        var items = report.SyncReportItems
            .Select(x => new SyncReportItemModel(
                x.ConnectWiseUsername ?? string.Empty,
                x.CyveTorUser.Username,
                $"{x.Tag} " +
                $"[{x.ChargeToType};#{x.TaskId}]",
                x.Date,
                x.OldDuration,
                x.NewDuration,
                x.Exception,
                x.SyncUtcTime)).ToArray();

        return new SyncReportItemsModel(translation, items);
    }

    public async Task<SyncReportsModel> GetSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var reports = await GetAllSyncReportsAsync(cancellationToken).ConfigureAwait(false);

        // Null here means the database returned no reports at all.
        if (reports == null)
        {
            return new SyncReportsModel(null, Array.Empty<SyncReportModel>());
        }

        var translations = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // Labels for the report list columns: start, end, duration, number of tags, and number of
        // errors.
        var translation = new SynReportsTranslationsModel(
            translations.Mapper["connectWise.syncStartTimeUtc"],
            translations.Mapper["connectWise.syncEndTimeUtc"],
            translations.Mapper["connectWise.syncDurationInSeconds"],
            translations.Mapper["connectWise.syncNumberOfTags"],
            translations.Mapper["connectWise.noOfErrors"]);

        // Duration is truncated to whole seconds, so a run from 10:00:00 to 10:02:30.7 shows 150
        // s. Item count and error count are taken over the report's stored items.
        var items = reports.Select(x => new SyncReportModel(x.Id,
            (DateTimeSeconds)x.SyncStartUtcTime,
            (DateTimeSeconds)x.SyncEndUtcTime,
            TimeSpanSeconds.FromSeconds((long)(x.SyncEndUtcTime - x.SyncStartUtcTime).TotalSeconds),
            x.SyncReportItems.Length,
            x.SyncReportItems.Count(i => i.Exception != null))).ToArray();
        return new SyncReportsModel(translation, items);
    }

    private async Task<ConnectWiseSyncReport[]?> GetAllSyncReportsAsync(CancellationToken cancellationToken = default)
    {
        var reports = await _syncReportDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

        // An empty result is turned into null, so GetSyncReportsAsync only has to check for null.
        if (reports.IsNullOrEmpty())
        {
            return null;
        }

        return reports;
    }

    private static string TagText(TimeEntry timeEntry)
    {
        // Activity entries are labelled by work type name, and all other charge-to types by ticket
        // summary.
        var value = timeEntry.ChargeToType == TimeEntry.ChargeToTypeEnum.Activity
            ? timeEntry.WorkType.Name
            : timeEntry.Ticket.Summary;

        // Billable entries get a suffix, so "Onsite visit" becomes "Onsite visit [Billable]", and
        // the suffix is stored in the item's tag.
        var billableText = timeEntry.BillableOption == TimeEntry.BillableOptionEnum.Billable
            ? $" [Billable]"
            : string.Empty;
        
        return value + billableText;
    }
}
