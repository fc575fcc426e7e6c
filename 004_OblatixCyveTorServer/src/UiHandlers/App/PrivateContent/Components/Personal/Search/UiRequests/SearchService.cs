/*
 * Runs a user's activity search over their timelines. It picks the user's timelines by owner and
 * by optional type and environment, streams matching activities from ActivitySearcher, and builds
 * paged results, file exports, bulk deletes and tag assignments on that stream. Search, export,
 * delete and tag-all all go through GetTimelinesAsync and the private EnumerateAsync.
 * EnumerateAsync turns the query's From/To dates, shifted by the configured day start, into the
 * search range and applies MaxCount and MaxEndTime. Paged search reads newest first and returns a
 * follow-up query, while export, delete and tagging read oldest first. Deletes and tag saves run
 * in chunks or per date through ExecuteWithRetry, which reloads the timeline after a concurrency
 * conflict and passes each returned timeline on to the next write.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Extensions;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Searching;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Users;
using System.Data;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Oblatix.CyveTor.Server.Exceptions;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.Exporter;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests;

public class SearchService
{
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly ActivityExporterService _activitySearchExporterService;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ActivityService _activityService;
    private readonly ReportService _reportService;
    private readonly IUserDatabase _userDatabase;
    private readonly TagService _tagService;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly ActivitySearcher _activitySearcher;

    public SearchService(
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentCache, GlobalAppSettings globalAppSettings,
        ActivityService activityService, ReportService reportService, TagService tagService,
        IUserDatabase userDatabase, ServerTagTimelineService serverTagTimelineService,
        ActivityExporterService activitySearchExporterService, TimelinesViewHelper timelinesViewHelper, ActivitySearcher activitySearcher
    )
    {
        _timelineService = timelineService;
        _timelineEnvironmentDatabase = timelineEnvironmentCache;
        _globalAppSettings = globalAppSettings;
        _activityService = activityService;
        _reportService = reportService;
        _tagService = tagService;
        _userDatabase = userDatabase;
        _serverTagTimelineService = serverTagTimelineService;
        _activitySearchExporterService = activitySearchExporterService;
        _timelinesViewHelper = timelinesViewHelper;
        _activitySearcher = activitySearcher;
    }

    public async IAsyncEnumerable<SearchResponseItem> SearchAsync(SearchQuery query, bool waitForReports, ITranslation translation,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Descending by end time then start time; the paging and MaxEndTime continuation depend on
        // this order.
        var order = new ActivityReader.EnumerateActivitiesOrder(ActivityReader.EnumerateActivitiesOrderField.EndDateTimeAndStartDateTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Descending);

        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        // Wait for reports if specified
        if (waitForReports)
        {
            foreach (var timeline in timelines)
            {
                // Each timeline is awaited in turn, so with many timelines the waits add up rather
                // than overlap. A timeline without a last change id passes a null sequence.
                await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId()?.Sequence, TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
            }
        }

        ActivityReportActivity? lastActivity = null;
        ActivityReportActivity? lastDateActivity = null;
        var count = 0;

        // Perform search
        await foreach (var searchProgressActivity in EnumerateAsync(query with { MaxCount = null }, timelines, order, cancellationToken).ConfigureAwait(false))
        {
            switch (searchProgressActivity)
            {
                // Date markers pass straight through to the client and do not count toward the
                // page size.
                case ActivitySearchProgress.DateActivitySearchProgress date:
                    yield return new SearchResponseDateItem(date.Date);
                    break;
                case ActivitySearchProgress.MatchedActivityActivitySearchProgress activity:
                    // Paging rule: once more than MaxCount matches (default 100) have been
                    // yielded, the first extra match that ends at a different time than the last
                    // yielded one stops the page. Matches sharing the last yielded end time are
                    // still returned, so a page can exceed MaxCount. Example: MaxCount 100,
                    // matches 100 and 101 both end at 10:00, 102 ends at 9:55; 101 items are
                    // yielded and 102 becomes the load-more boundary.
                    if (++count > (query.MaxCount ?? 100) && lastDateActivity?.EndTime != activity.Activity.EndTime)
                    {
                        lastActivity = activity.Activity;
                        break;
                    }
                    lastDateActivity = activity.Activity;
                    yield return SearchResponseActivityItem.Create(activity.Activity, translation);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(searchProgressActivity));
            }

            // Leaving the await foreach disposes the search enumerator, so no further activities
            // are read once the boundary is found.
            if (lastActivity is not null)
                break;
        }

        // The load-more query keeps every filter and only moves MaxEndTime just past the first
        // activity not returned. The next call skips matches ending at or after that bound, and a
        // null query means there is nothing more to load.
        yield return new SearchResponseLoadMoreItem(lastActivity is not null
            ? query with
            {
                MaxEndTime = lastActivity.EndTime.DateTime.AddTicks(1)
            }
            : null);
    }

    public async Task<SearchOptions> GetSearchOptionsAsync(int userId, CancellationToken cancellationToken)
    {
        // Uses the same owner and PublicChangeLog filter as GetTimelinesAsync but ignores the
        // query's type and environment filters, so the options cover all of the user's searchable
        // timelines.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken)
            .ConfigureAwait(false)).Where(a => a.OwnerId == userId && a.PublicChangeLog is not null).ToArray();
        var (environmentsDictionary, isOwnDeviceMissing) = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);
        // Type names are deduplicated and sorted with the default string comparer. The environment
        // list holds one entry per environment found for those timelines.
        return new SearchOptions(timelines.Select(a => a.Schema.Type.Name).Distinct().OrderBy(a => a).ToArray(), environmentsDictionary.Select(a => a.Value).ToArray(), isOwnDeviceMissing);
    }

    private async IAsyncEnumerable<ActivitySearchProgress> EnumerateAsync(SearchQuery query, Timeline[] timelines, ActivityReader.EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var dayStartShift = GetDayStartShift();
        // Counting starts at 1 with a post-increment, so the match after MaxCount stops the
        // stream. For example, with MaxCount 2, matches 1 and 2 are yielded and the third breaks.
        // With MaxCount null the lifted comparison is always false, so there is no cap.
        var count = 1;
        await foreach (var searchProgress in _activitySearcher.SearchWithProgressAsync(new ActivitySearcherQuery(
                           timelines.Select(a => a.TimelineKey).ToArray(),
                           query.From.StartDateTime(dayStartShift),
                           query.MaxEndTime ?? query.To.EndDateTime(dayStartShift),
                           query.Filter,
                           order,
                           query.OnlyUntagged
                       ), cancellationToken))
        {
            if (searchProgress is ActivitySearchProgress.MatchedActivityActivitySearchProgress matched)
            {
                // The cap is checked before the MaxEndTime skip, so skipped matches still use up
                // the count.
                if (count++ > query.MaxCount)
                    break;

                // Activities ending at or after MaxEndTime are skipped because the previous page
                // already returned them. This relies on descending end-time order.
                if (query.MaxEndTime.HasValue && matched.Activity.EndTime.DateTime >= query.MaxEndTime.Value)
                    continue;
            }

            // Progress items that are not matches, such as date markers, are yielded without any
            // check.
            yield return searchProgress;
        }
    }

    public async Task ExportAsync(SearchQuery query, ExportType exportType, string fileName, CancellationToken cancellationToken)
    {
        // Unlike paged search, export writes activities oldest first.
        var order = new ActivityReader.EnumerateActivitiesOrder(ActivityReader.EnumerateActivitiesOrderField.EndDateTimeAndStartDateTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Ascending);
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        var (environments, _) = await GetDevicesAsync(timelines.Select(a => a.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);

        // The file type's base type name comes from the first matching timeline's schema. With no
        // matching timeline, First throws InvalidOperationException before any file is opened.
        // await using disposes the exporter even when the loop throws or is cancelled.
        await using var exporter = await _activitySearchExporterService.OpenAsync(_globalAppSettings.GetSnapshot().GetExportSettings(),
            fileName, exportType, query.TimelineType, timelines.First().Schema.Type.BaseType?.Name, true, cancellationToken).ConfigureAwait(false);

        // The header is written before any activity row.
        await exporter.ExportHeaderAsync(cancellationToken);
        // The public EnumerateAsync loads the timelines again itself, and the query's MaxCount and
        // MaxEndTime still limit the rows.
        await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
        {
            // The exporter's false result ends the export early. Rows after that point are not
            // read.
            if (!await ExportActivityAsync(exporter, query, timelines, environments, activity, cancellationToken).ConfigureAwait(false))
                break;
        }
    }

    private async Task<bool> ExportActivityAsync(ActivityExporter exporter, SearchQuery query, Timeline[] timelines, Dictionary<string, SearchEnvironment> environments, ActivityReportActivity activity, CancellationToken cancellationToken)
    {
        var dayStartShift = GetDayStartShift();
        // With an environment filter in the query, every row gets that environment's name.
        // Otherwise the row's timeline is found by publish key, and Single throws if no timeline
        // or more than one timeline matches. The dictionary indexer throws KeyNotFoundException
        // when the environment has no stored record.
        return await exporter.ExportActivityAsync(activity, environments[!string.IsNullOrEmpty(query.EnvironmentId) ? query.EnvironmentId
            : timelines.Single(a => a.PublishKey == activity.TimelinePublishKey).EnvironmentId].Name,
            query.From.StartDateTime(dayStartShift), query.To.EndDateTime(dayStartShift), cancellationToken).ConfigureAwait(false);
    }

    private async Task<(Dictionary<string, SearchEnvironment> environmentsDictionary, bool isOwnDeviceMissing)> GetDevicesAsync(IEnumerable<string> timelinesEnvironmentIds, CancellationToken cancellationToken)
    {
        // The hash set removes duplicate ids, since many timelines can share one environment, and
        // makes the Contains check per record cheap.
        var environmentIds = timelinesEnvironmentIds.ToHashSet();
        var deviceInfo = _globalAppSettings.GetSnapshot().GetEnvironment();
        var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(a => environmentIds.Contains(a.Environment.EnvironmentId)).Select(a =>
                {
                    var environment = a;
                    // The helper receives both the record's id and the current app environment id.
                    // The stored display name is passed as a delegate, so it is only read if the
                    // helper asks for it.
                    return new SearchEnvironment(environment.Environment.EnvironmentId, _timelinesViewHelper.GetDeviceName(environment.Environment.EnvironmentId, deviceInfo.EnvironmentId, () => environment.DeviceDisplayName));
                })
                .ToDictionary(a => a.EnvironmentId, a => a)
            ;
        return (environments, environments.ContainsKey(deviceInfo.EnvironmentId));
    }

    public async Task DeleteAllAsync(SearchQuery query, int chunkSize = 1000,
        CancellationToken cancellationToken = default)
    {
        // Find activities to delete
        var order = new ActivityReader.EnumerateActivitiesOrder(
            ActivityReader.EnumerateActivitiesOrderField.EndDateTimeAndStartDateTime,
            ActivityReader.EnumerateActivitiesOrderDirection.Ascending);
        // Every timeline the query matches is processed in turn, and each one gets its own id
        // collection and delete chunks.
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        foreach (var timeline in timelines)
        {
            // All matching ids are read into an array before any delete runs, so the enumeration
            // finishes before the timeline is changed.
            var activityIds = await EnumerateAsync(query, timeline, order, cancellationToken)
                .Select(a => a.ActivityId)
                .ToArrayAsync(cancellationToken)
                .ConfigureAwait(false);

            var updatedTimeline = timeline;

            // Perform the activities deletion, if there are some
            foreach (var activityIdChunk in activityIds.Chunk(chunkSize))
            {
                // Each chunk runs against the timeline returned by the previous delete, so later
                // chunks start from the newest state.
                updatedTimeline = await ExecuteWithRetry(updatedTimeline, async tryTimeline =>
                {
                    var deleteResult = await _activityService.DeleteActivitiesAsync(tryTimeline, activityIdChunk, cancellationToken: cancellationToken).ConfigureAwait(false);
                    // Item1 of the delete result is the updated timeline, which ExecuteWithRetry
                    // returns to the loop.
                    return deleteResult.Item1;
                }, cancellationToken);
            }
        }
    }

    public async Task TagAllAs(
        SearchQuery query,
        int? activityId,
        string notes,
        string tagCombination,
        bool isBillable,
        TagMode tagMode,
        CancellationToken cancellationToken)
    {
        // Get tag timeline
        var serverTagsTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(
            await GetServerUserAsync(query.UserId, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var dayStartShift = GetDayStartShift();
        // Serial temporal processing for memory optimization

        var order = new ActivityReader.EnumerateActivitiesOrder(ActivityReader.EnumerateActivitiesOrderField.EndDateTimeAndStartDateTime, ActivityReader.EnumerateActivitiesOrderDirection.Ascending);

        // The combination name becomes single tags in one casing. The billable label is added as
        // one more tag before the display key is built, so the key covers it.
        var tagsToSet = tagCombination.GetTagCombinationDisplayKeyFromName().GetAllSingleTagsInSingleCasingFromTagCombination();
        if (isBillable)
            tagsToSet = tagsToSet.Append(TagLabels.Billable).ToArray();


        var tagsDisplayKey = tagsToSet.GetDisplayKey();

        var timeIntervals = new List<Interval<DateTimeOffset>>();

        // Declared outside the pass loop, so the last seen end date carries over into the next
        // pass's first comparison.
        DateOnly? currentDate = null;
        var updatedTimeline = serverTagsTimeline;
        var hasMoreActivities = true;

        while (hasMoreActivities)
        {
            // Only the date-limit break below sets this back to true. A pass that reads to the end
            // of the stream ends the loop.
            hasMoreActivities = false;
            var dateCount = 0;

            await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
            {
                // The end date is taken under the day start shift, so it matches the dates used
                // when the tags are saved.
                var activityEndDate = activity.EndTime.AsEndDateOnly(dayStartShift);

                // Check if this is a new date beyond the 30-date limit
                if (!currentDate.HasValue || activityEndDate < currentDate.Value)
                    ++dateCount;

                // If we've hit 30 dates, set continuation parameters and break
                if (dateCount > 30)
                {
                    // Only the To date changes and all other filters stay. The activity that
                    // crossed the limit is not collected in this pass, and the next pass's range
                    // ends at its calendar end date, taken from DateTime without the day shift.
                    query = query with { To = activity.EndTime.DateTime.ToDateOnly() };
                    hasMoreActivities = true;
                    currentDate = activityEndDate;
                    break;
                }

                currentDate = activityEndDate;
                timeIntervals.Add(new Interval<DateTimeOffset>(activity.StartTime, activity.EndTime));
            }

            // Each pass's intervals are saved and then cleared, so the list holds one pass at a
            // time. An empty list produces no save calls.
            await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, tagsDisplayKey, notes, updatedTimeline, tagMode, dayStartShift, cancellationToken)
                .ConfigureAwait(false);
            timeIntervals.Clear();
        }
    }

    public async Task TagSelectedAs(int userId, int? activityId, string notes, string tagCombination, bool isBillable, TagMode tagMode, IEnumerable<Interval<DateTimeOffset>> timeIntervals, CancellationToken cancellationToken)
    {
        var dayStartShift = GetDayStartShift();
        // Get tag timeline
        var serverTagsTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(
            await GetServerUserAsync(userId, cancellationToken).ConfigureAwait(false),
            cancellationToken).ConfigureAwait(false);

        var tagsToSet = tagCombination.GetTagCombinationDisplayKeyFromName().GetAllSingleTagsInSingleCasingFromTagCombination();
        if (isBillable)
            tagsToSet = tagsToSet.Append(TagLabels.Billable).ToArray();
        var tagsDisplayKey = tagsToSet.GetDisplayKey();
        // Checked after the lookups and before any tag is written, so a cancelled request writes
        // nothing here.
        cancellationToken.ThrowIfCancellationRequested();

        await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, tagsDisplayKey, notes, serverTagsTimeline, tagMode, dayStartShift, cancellationToken).ConfigureAwait(false);
    }

    private async Task SaveTimeTimeIntervalsAsTagsAsync(IEnumerable<Interval<DateTimeOffset>> timeIntervals, int? activityId, string displayKey, string notes, Timeline updatedTimeline, TagMode tagMode, TimeSpan dayStartShift, CancellationToken cancellationToken)
    {
        // Each interval is split into (date, interval) pairs by the day-start-shift helper. The
        // pairs are then grouped by date, with Item1 as the key and Item2 as the value.
        var intervalsByDateDays = timeIntervals.SelectMany(a => GetIntervalsByDate(a.Start, a.End, dayStartShift)).GroupBy(a => a.Item1, a => a.Item2);
        foreach (var dateIntervals in intervalsByDateDays)
        {
            // Every piece on a date gets the same activity id, display key and notes, and one
            // date's pieces are saved together in a single call.
            var activitiesToSave = dateIntervals.Select(a => new TagActivityToSave(activityId, displayKey, notes, a))
                .ToArray();
            // One save runs per date. Each save uses the timeline returned by the previous one,
            // and a concurrency conflict triggers a reload through ExecuteWithRetry.
            updatedTimeline = await ExecuteWithRetry(updatedTimeline, async timeline =>
            {
                var saveTagActivityResult = await _tagService.SaveAsync(
                    timeline, activitiesToSave, tagMode, cancellationToken: cancellationToken).ConfigureAwait(false);
                return saveTagActivityResult.UpdatedTimeline;
            }, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The factory is passed to the helper, which uses it to build the interval for each date.
    /// </summary>
    private IEnumerable<(DateOnly, ActivityTimeInterval)> GetIntervalsByDate(DateTimeOffset startDateTime, DateTimeOffset endDateTime, TimeSpan dayStartShift)
        => DayStartShiftHelper.GetIntervalsByDate<ActivityTimeInterval>(startDateTime, endDateTime, dayStartShift, ActivityTimeInterval.CreateValidOrNull);

    /// <summary>
    /// Loads the query's timelines and keeps only matched activities, dropping date markers.
    /// MaxCount and MaxEndTime from the query still apply.
    /// </summary>
    public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query,
        ActivityReader.EnumerateActivitiesOrder order,
        [EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

        await foreach (var searchProgress in EnumerateAsync(query, timelines, order, cancellationToken))
        {
            if (searchProgress is ActivitySearchProgress.MatchedActivityActivitySearchProgress activity)
                yield return activity.Activity;
        }
    }

    public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query,
        Timeline timeline,
        ActivityReader.EnumerateActivitiesOrder order,
        [EnumeratorCancellation] CancellationToken cancellationToken
    )
    {
        // The single timeline is wrapped in a one-element array so it shares the multi-timeline
        // search path.
        await foreach (var searchProgress in EnumerateAsync(query, [timeline], order, cancellationToken))
        {
            if (searchProgress is ActivitySearchProgress.MatchedActivityActivitySearchProgress activity)
                yield return activity.Activity;
        }
    }

    private async Task<Timeline[]> GetTimelinesAsync(SearchQuery query, CancellationToken cancellationToken)
    {
        // A null or empty TimelineType or EnvironmentId means that filter is not applied.
        // Timelines without a PublicChangeLog are always left out.
        var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken)
            .ConfigureAwait(false)).Where(a =>
            a.OwnerId == query.UserId
            && (string.IsNullOrEmpty(query.TimelineType) || a.Schema.Type.Name == query.TimelineType)
            && (string.IsNullOrEmpty(query.EnvironmentId) || a.EnvironmentId == query.EnvironmentId)
            && a.PublicChangeLog is not null
        ).ToArray();

        return timelines;
    }

    private async Task<ServerUser> GetServerUserAsync(int userId, CancellationToken cancellationToken)
    {
        var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
        // Single throws InvalidOperationException if the id matches no user or more than one user.
        return serverUsers.Single();
    }

    /// <summary>
    /// Reads a fresh settings snapshot on each call. Callers read it once at the start and reuse
    /// the value for the whole operation.
    /// </summary>
    private DayStartShift GetDayStartShift()
        => _globalAppSettings.GetSnapshot().GetDayStartShift();

    /// <summary>
    /// Runs a timeline write and returns the timeline it produces, retrying only on
    /// DBConcurrencyException. Trace: the first failure sets the count to 1 and reloads, the second
    /// sets it to 2 and reloads, and the third reaches 3 and rethrows. That gives three attempts
    /// and two reloads.
    /// </summary>
    private async Task<Timeline> ExecuteWithRetry(
        Timeline timeline,
        Func<Timeline, Task<Timeline>> executeAsync,
        CancellationToken cancellationToken
    )
    {
        const int maxRetries = 3;
        byte retryCount = 0;

        while (true)
        {
            // Cancellation is checked before every attempt, including attempts after a reload.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // Exceptions other than DBConcurrencyException leave at once without a retry.
                return await executeAsync(timeline).ConfigureAwait(false);
            }
            catch (DBConcurrencyException ex)
            {
                // ExceptionDispatchInfo rethrows the last conflict with its original stack trace.
                if (++retryCount >= maxRetries)
                    ExceptionDispatchInfo.Capture(ex).Throw();

                // Refetch latest timeline state and retry
                timeline = await _timelineService.GetTimelineAsync(timeline.TimelineKey, CancellationToken.None).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"Timeline {timeline.TimelineKey} not found!");
            }
        }
    }
}
