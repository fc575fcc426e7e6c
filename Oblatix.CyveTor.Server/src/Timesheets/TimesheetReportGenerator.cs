/*
 * Builds a tabular timesheet report. It selects the tag timelines that the filter factory's
 * predicate accepts for the requested data sources. Each timeline's activities in the date range
 * pass through an optional query filter into a tree builder. Rounding is applied once all
 * activities are in, and the tree is rendered as rows of cells with translated captions and the
 * app's date and hour formats. GenerateAsync drives the whole flow and returns null when the tree
 * is empty, while GetTimesheetTreeBuilderAsync can be called alone to get the filled builder.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.TimeSheet;
using Oblatix.CyveTor.Server.Timelines.Filtering;
using Oblatix.CyveTor.Server.Timesheets.EmailReports;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.DataExport.Formatting;
using Oblatix.CyveTor.Shared.Display;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.CyveTorGrammar;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;
using Oblatix.CyveTor.Shared.TimeSheet;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Time;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Timesheets;

/// <summary>
/// Each call creates its own builder and totals generator, so the injected services are the only
/// state shared between calls.
/// </summary>
public class TimesheetReportGenerator
{
    private readonly TimeSheetActivityReader _timeSheetActivityReader;
    private readonly MTGrammarWrapper _queryParser;
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ILogger<TimesheetReportGenerator> _logger;
    private readonly TimelineFilterFactory _timelineFilterFactory;
    private readonly TranslationCache _translationCache;
    private readonly GlobalAppSettings _appSettings;

    public TimesheetReportGenerator(TimeSheetActivityReader timeSheetActivityReader,
        MTGrammarWrapper queryParser,
        IUserDatabase userDatabase,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        ILogger<TimesheetReportGenerator> logger,
        TimelineFilterFactory timelineFilterFuncFactory,
        TranslationCache translationCache,
        GlobalAppSettings appSettings)
    {
        _timeSheetActivityReader = timeSheetActivityReader;
        _queryParser = queryParser;
        _userDatabase = userDatabase;
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _logger = logger;
        _timelineFilterFactory = timelineFilterFuncFactory;
        _translationCache = translationCache;
        _appSettings = appSettings;
    }

    public async Task<object[][]?> GenerateAsync(GenerateTimesheetParameters timesheetParameters, CancellationToken cancellationToken = default)
    {
        // When DataSources is null the count is null, and null > 1 is false, so the check passes.
        // Two or more sources carrying a team id throw.
        if (timesheetParameters.DataSources?.Count(ds => ds.TeamId is not null) > 1)
        {
            throw new InvalidOperationException("Timesheet data sources should not contain more than 1 team id");
        }

        // The same totals generator goes into the tree builder and is later asked for header
        // names, so the totals columns and their headings come from one object.
        var totalsColumnGenerator = new TotalsColumnGenerator(
            firstDayOfWeek: timesheetParameters.GeneralFirstDayOfWeek,
            totalType: timesheetParameters.TotalBy,
            includeNotRounded: timesheetParameters.Rounding?.IncludeNotRounded ?? false,
            from: timesheetParameters.From,
            to: timesheetParameters.To);
        var timeStampTreeBuilder = await GetTimesheetTreeBuilderAsync(timesheetParameters, totalsColumnGenerator, cancellationToken).ConfigureAwait(false);
        // The translation is fetched once and reused for the tree labels, the totals headers and
        // the fixed captions.
        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken);
        var treeTags = timeStampTreeBuilder.GetTreeList(true, false, translation);
        var globalSettingsSnapshot = _appSettings.GetSnapshot();
        var dateFormat = globalSettingsSnapshot.GetDisplayDateFormat();
        var hourFormat = globalSettingsSnapshot.GetDisplayHourFormat();

        // An empty tree yields null rather than an empty table, so callers must handle null. A
        // TotalBy value of zero turns the totals columns off.
        return treeTags.Any() ? TimeSheetToText.GetText(
            root: treeTags,
            columnNames: timeStampTreeBuilder.GetColumnNames(),
            totalsHeaderNames: totalsColumnGenerator.GetTotalsHeaderNames(translation),
            includeTotals: (uint)timesheetParameters.TotalBy != 0,
            includeFirstLastOccurrenceFields: timesheetParameters.IncludeFirstLastOccurence,
            includeNotes: timesheetParameters.IncludeNotes,
            includeNotRounded: timesheetParameters.Rounding?.IncludeNotRounded ?? false,
            decimalSeparator: timesheetParameters.DecimalSeparator,
            excelDecimalSeparatorCulture: null,
            formatDate: d => CustomDateTimeFormatter.Format(d, dateFormat, hourFormat),
            timeSpanFormat: timesheetParameters.TimeSpanFormat,
            noEmbedding: false,
            firstOccurrenceString: translation.Translate("timesheet.firstOccurrence"),
            lastOccurrenceString: translation.Translate("timesheet.lastOccurrence"),
            notes: translation.Translate("notes"),
            total: translation.Translate("total")) : null;
    }
    
    public async Task<TimeSheetTreeBuilder> GetTimesheetTreeBuilderAsync(
        GenerateTimesheetParameters timesheetParameters,
        TotalsColumnGenerator totalsColumnGenerator,
        CancellationToken cancellationToken)
    {
        // The per-date duration function is built with no hour window, so an activity's whole
        // duration on each date is counted.
        var timeSheetTreeBuilder = new TimeSheetTreeBuilder(
            groupByOrdered: timesheetParameters.GroupBy,
            includeFirstLastOccurence: timesheetParameters.IncludeFirstLastOccurence,
            includeNotes: timesheetParameters.IncludeNotes,
            totalsColumnGenerator: totalsColumnGenerator,
            dayStartShift: timesheetParameters.DayStartShift,
            elapsedSecondsForDateAsyncFunc: GetElapsedSecondsForDateAsync(null, timesheetParameters.DayStartShift));

        // Each data source becomes one filter of team, user and environment id.
        var timelineFilters = timesheetParameters.DataSources?.Select(ds => new TimelineFilter(ds.TeamId, ds.UserId, ds.EnvironmentId)).ToHashSet();
        var timelineFilter = await _timelineFilterFactory.CreateAsync(Operation.ViewTimelines, timelineFilters, cancellationToken: cancellationToken).ConfigureAwait(false);
        // A timeline is kept only if the factory's predicate accepts it and its schema type name
        // matches the tag schema's.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
            .Where(t => timelineFilter(t) && t.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name)
            .ToArray();
        // With an empty or missing filter string every activity is added. Otherwise the query is
        // parsed once and reused for each activity.
        var queryMatcher = string.IsNullOrEmpty(timesheetParameters.Filter)
            ? null
            : new QueryToActivityMatcher(_queryParser, timesheetParameters.Filter, DefaultNodeBehavior.MatchAll);
        // All users are loaded once into a map keyed by id. ToDictionary throws on a duplicate id,
        // and indexing the map with a timeline's owner throws KeyNotFoundException when the owner
        // is absent.
        var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId, u => u);

        foreach (var timeline in timelines)
        {
            _logger.LogDebug("Getting timeline data for timeline '{timelineKey}'", timeline.TimelineKey);
            var environment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

            var activityCount = 0;
            var matchCount = 0;
            // The range runs from the day-start-shifted start of From to the shifted end of To, so
            // it lines up with the shifted days the builder groups by.
            await _timeSheetActivityReader.EnumerateActivitiesAsync(
                users[timeline.OwnerId],
                timeline,
                environment,
                timesheetParameters.From.StartDateTime(timesheetParameters.DayStartShift),
                timesheetParameters.To.EndDateTime(timesheetParameters.DayStartShift),
                timesheetParameters.OnlyBillable,
                timesheetParameters.DayStartShift,
                activity =>
                {
                    // The counters only feed the debug log below. Activities rejected by the query
                    // are counted but never reach the builder.
                    activityCount++;
                    if (queryMatcher != null && !queryMatcher.IsSatisfiedBy(activity))
                    {
                        return;
                    }
                    matchCount++;

                    timeSheetTreeBuilder.AddActivity(activity);
                }, cancellationToken);

            _logger.LogDebug("Enumerated {activityCount} activities and matched {matchCount} activities for timeline '{timelineKey}'", activityCount, matchCount, timeline.TimelineKey);
        }

        // Rounding runs after every timeline has been read, because it updates totals built from
        // all activities. A null Rounding passes false with defaults, and a null Accuracy becomes
        // 0.
        timeSheetTreeBuilder.UpdateRoundedTotals(new TimeSheetRounding(timesheetParameters.Rounding is not null,
            (int?)(long?)timesheetParameters.Rounding?.Accuracy ?? 0,
            timesheetParameters.Rounding?.Type ?? RoundingOption.Auto,
            timesheetParameters.Rounding?.NeverRoundToZero ?? false));

        return timeSheetTreeBuilder;
    }

    /// <summary>
    /// Returns a function giving the whole seconds an activity spends on a date, after moving its
    /// start and end back by the day-start shift. When fromTo is given, only the part inside that
    /// hour window counts, and the window is shifted too. Example: a window of [9, 17] with a
    /// 2-hour shift becomes 07:00 to 15:00. A shifted activity from 06:00 to 10:00 is clipped to
    /// 07:00 to 10:00 before GetDateDuration measures it.
    /// </summary>
    private Func<TimeSheetActivity, DateTime, int> GetElapsedSecondsForDateAsync(int[]? fromTo, DayStartShift dayStartShift)
    {
        var fromHour = 0;
        var toHour = 0;
        if (fromTo != null)
        {
            fromHour = fromTo[0] - dayStartShift.Hours;
            toHour = fromTo[1] - dayStartShift.Hours;
        }

        return (activity, date) =>
        {
            // Shifting both ends back lets a day that begins at the shift hour be measured as if
            // it were a calendar day.
            var start = activity.StartTime.Subtract(dayStartShift);
            var end = activity.EndTime.Subtract(dayStartShift);

            if (fromTo is null)
            {
                // Convert.ToInt32 rounds the seconds to the nearest integer and throws
                // OverflowException outside the int range.
                return Convert.ToInt32(SharedDateTimeHelper.GetDateDuration(date, start.DateTime, end.DateTime).TotalSeconds);
            }

            var from = date.AddHours(fromHour);
            var to = date.AddHours(toHour);

            // An activity that does not overlap the window returns 0 without computing a duration.
            if (start.DateTime >= to || end.DateTime <= from)
            {
                return 0;
            }

            var actualFrom = (from > start.DateTime) ? from : start.DateTime;
            var actualTo = (to < end.DateTime) ? to : end.DateTime;

            return Convert.ToInt32(SharedDateTimeHelper.GetDateDuration(date, actualFrom, actualTo).TotalSeconds);
        };
    }
}
