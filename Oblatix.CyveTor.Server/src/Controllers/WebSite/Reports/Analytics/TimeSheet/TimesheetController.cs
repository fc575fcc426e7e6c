/*
 * Serves the timesheet analytics UI under ui-api/analytics/timesheet, and every action requires an
 * authorized user. The report action turns loose query parameters into typed enums, report columns
 * and data sources, packs them with settings from a global app snapshot into
 * GenerateTimesheetParameters, and hands that to the report generator. Saved timesheet definitions
 * are kept per owner in the timesheet database. Email report definitions and their reporting state
 * are stored in global app settings: actions read a snapshot, take an updater, write whole
 * replacement arrays and then commit.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timesheets;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Timesheets;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;

using Shared = Oblatix.CyveTor.Shared;
[Route("ui-api/analytics/timesheet")]
public class TimesheetController(
    ITimesheetDatabase timesheetDatabase,
    IUserAccessor userAccessor,
    TimesheetReportGenerator timesheetReportGenerator,
    GlobalAppSettings globalAppSettings,
    TimesheetReportEmailSender timesheetReportEmailSender,
    IUserDatabase userDatabase,
    IMultitenancySettings multitenancySettings,
    TranslationCache translationCache,
    IClientContextAccessor clientContextAccessor)
    : Controller
{
    [Authorize]
    [HttpGet("")]
    public async Task<object> Get(
        DateOnly? from,
        DateOnly? to,
        int? teamId,
        string[] userIds,
        int totalBy,
        string groupBy,
        bool includeNotes,
        bool includeFirstLastOccurrence,
        bool enableRounding,
        bool neverRoundToZero,
        long roundAccuracyInSeconds,
        int roundType,
        string filter,
        bool includeNotRounded,
        bool onlyBillable,
        CancellationToken cancellationToken)
    {
        var currentAppConfiguration = globalAppSettings.GetSnapshot();
        
        // Missing dates default to the client's current date, not the server's, so a request with
        // neither bound yields a single-day report for the client's today.
        var now = clientContextAccessor.Context.Time.ToDateOnly();
        var fromDate = from ?? now;
        var toDate = to ?? now;
        var totalByColumn = (TotalType)totalBy;
        var roundingType = (RoundingOption)roundType;
        
        // Entries are trimmed and matched case-insensitively, so " a, B" gives two entries; an
        // unknown name makes Enum.Parse throw, and so does an empty groupBy, because Split returns
        // one empty entry.
        var groupByIds = groupBy.Split(",", StringSplitOptions.TrimEntries)
            .Select(e => Enum.Parse<ColumnType>(e, ignoreCase: true))
            .ToArray();

        var translation = await translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        var columns = ColumnOptions.GetColumns(translation, groupByIds);
        
        // Null when no team and no users were given.
        var dataSources = teamId.CreateDataSources(userIds, userAccessor);
        
        // The four rounding parameters are only used when enableRounding is true; otherwise
        // rounding is null and they are ignored.
        var generateParameters = new GenerateTimesheetParameters(
            dataSources,
            columns,
            totalByColumn,
            includeFirstLastOccurrence,
            includeNotes,
            enableRounding
                ? new TimesheetRounding(
                    new TimeSpanSeconds(roundAccuracyInSeconds),
                    roundingType,
                    neverRoundToZero,
                    includeNotRounded)
                : null,
            filter,
            onlyBillable,
            fromDate,
            toDate,
            currentAppConfiguration.GetDayStartShift(),
            currentAppConfiguration.GetGeneralFirstDayOfWeek(),
            currentAppConfiguration.GetDisplayDecimalSeparator(),
            currentAppConfiguration.GetDisplayStatisticsTimeSpanFormat());

        var data = await timesheetReportGenerator.GenerateAsync(generateParameters, cancellationToken);
        
        return data;
    }

    [Authorize]
    [HttpPost("saveTimesheet")]
    public async Task<Shared.Timesheets.Timesheet> SaveTimesheet([FromBody] Shared.Timesheets.Timesheet timesheet)
    {
        // Saving is an upsert keyed on name within the current user's timesheets: a new name
        // creates an entry, and an existing name overwrites that entry under its stored id.
        // SingleOrDefault throws if two saved timesheets already share the name.
        var timesheets =  await timesheetDatabase.GetAllByOwnerIdAsync(userAccessor.User.UserId, CancellationToken.None);
        var savedTimesheet = timesheets.SingleOrDefault(t => t.Name == timesheet.Name);
        if (savedTimesheet == null)
        {
            return await timesheetDatabase.SaveAsync(timesheet.WithOwnerId(userAccessor.User.UserId), CancellationToken.None);
        }
        return await timesheetDatabase.SaveAsync(timesheet.WithTimesheetAndOwnerId(savedTimesheet.TimesheetId, userAccessor.User.UserId), CancellationToken.None);
    }
    
    [Authorize]
    [HttpPost("deleteTimesheet")]
    public async Task DeleteTimesheet(int timesheetId)
    {
        // Deletion only goes ahead when the id is among the caller's own timesheets; any other id
        // returns without error or effect.
        var timesheets = await timesheetDatabase.GetAllByOwnerIdAsync(userAccessor.User.UserId, CancellationToken.None);
        if (timesheets.All(t => t.TimesheetId != timesheetId))
        {
            return;
        }
        await timesheetDatabase.DeleteAsync(timesheetId, CancellationToken.None);
    }

    [Authorize]
    [HttpPost("saveTimesheetEmail")]
    public async Task SaveTimesheetEmail([FromBody] TimesheetEmailReportModel timesheetEmailReportModel)
    {
        var globalSettings = globalAppSettings.GetSnapshot();
        // Missing report lists are treated as empty so the appends and filters below need no null
        // checks.
        var currentTimesheetEmailReports = globalSettings.GetEmailTimesheetReports() ?? [];
        
        var currentEmailTimesheetReportingState = globalSettings.GetEmailTimesheetReportingState() ?? [];

        using var globalSettingsUpdater = await globalAppSettings.GetUpdaterAsync();
        // The edited report's own name is left out of the taken-name set, so keeping its current
        // name does not count as a clash.
        var newTimesheetSettings = timesheetEmailReportModel.CreateSettings(currentTimesheetEmailReports.Where(r => r.Id != timesheetEmailReportModel.Id).Select(r => r.Name).ToHashSet(), userAccessor);
        // A null id means a new report, which is appended.
        if (timesheetEmailReportModel.Id == null)
        {
            globalSettingsUpdater.SetEmailTimesheetReports(currentTimesheetEmailReports.Append(newTimesheetSettings).ToArray());
        }
        else
        {
            // An existing id replaces the matching entry in place; if no entry matches, the arrays
            // are rewritten unchanged and the report is not added.
            globalSettingsUpdater.SetEmailTimesheetReports(currentTimesheetEmailReports.Select(er =>
                er.Id == timesheetEmailReportModel.Id
                    ? newTimesheetSettings
                    : er).ToArray());
            // The stored reporting state for an edited report is dropped, so it starts again from
            // scratch under the new settings.
            globalSettingsUpdater.SetEmailTimesheetReportingState(currentEmailTimesheetReportingState.Where(er =>
                er.Id != timesheetEmailReportModel.Id).ToArray());
        }

        // Nothing set on the updater is kept until this commit.
        await globalSettingsUpdater.CommitAsync();
    }

    
    [Authorize]
    [HttpGet("getSavedTimesheetEmails")]
    public TimesheetEmailReportModel[]? GetSavedTimesheetEmails()
    {
        // Returns null, not an empty array, when no email reports are stored.
        return globalAppSettings.GetSnapshot().GetEmailTimesheetReports()?.Select(s => s.CreateModel()).ToArray();
    }
    
    [Authorize]
    [HttpPost("deleteTimesheetEmail")]
    public async Task DeleteTimesheetEmail(string timesheetEmailId)
    {
        var currentAppConfiguration = globalAppSettings.GetSnapshot();
        var timesheetEmailData = currentAppConfiguration.GetEmailTimesheetReports();
        var timesheetEmailState = currentAppConfiguration.GetEmailTimesheetReportingState(); 

        using var globalSettingsUpdater = await globalAppSettings.GetUpdaterAsync();
        
        // The report and its reporting state are removed together; null lists are written back as
        // empty arrays.
        globalSettingsUpdater.SetEmailTimesheetReports(timesheetEmailData?.Where(t => t.Id != timesheetEmailId)
            .ToArray() ?? []);
        globalSettingsUpdater.SetEmailTimesheetReportingState(timesheetEmailState?.Where(t => t.Id != timesheetEmailId)
            .ToArray() ?? []);
        
        await globalSettingsUpdater.CommitAsync();
    }
    
    [Authorize]
    [HttpPost("sendTestTimesheetEmail")]
    public async Task SendTestTimesheetEmail([FromBody]TimesheetEmailReportModel timesheetEmailReportModel)
    {
        var translation = await translationCache.GetTranslationAsync();

        // Sends the email at once from the posted model, using the client's current date as the
        // report date; nothing is stored.
        await timesheetReportEmailSender.SendTimesheetMailAsync(timesheetEmailReportModel.CreateEmail(translation, userAccessor),
            clientContextAccessor.Context.Time.ToDateOnly(), CancellationToken.None);
    }
    
    [Authorize]
    [HttpGet("getUserEmails")]
    public async Task<string[]> GetUserEmails(CancellationToken cancellationToken)
    {
        var emailValidator = new EmailAddressAttribute();

        // With multitenancy enabled, the query is narrowed by the current user's id; otherwise
        // every user is read.
        var users = await userDatabase.GetAsync(
            multitenancySettings.Enabled
                ? UserDatabaseQuery.All.WithUserId(userAccessor.User.UserId)
                : UserDatabaseQuery.All,
            cancellationToken
        );

        // Only usernames that pass EmailAddressAttribute validation are returned; all others are
        // dropped.
        var mails = users.Select(u => u.Username).Where(emailValidator.IsValid).ToArray();

        return mails;
    }
}
