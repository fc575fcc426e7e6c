/*
 * Runs activity searches over one user's timelines and applies bulk operations to what they find:
 * paged streaming to the UI, export to a file, deletion and tagging. Searching, exporting,
 * deleting and tag-all begin with GetTimelinesAsync, which picks the user's timelines by type and
 * environment. They then go through the private EnumerateAsync, which queries ActivitySearcher
 * with bounds shifted by the configured day start and caps and filters the progress stream. Date
 * markers reach only SearchAsync, while the public EnumerateAsync overloads keep just matched
 * activities. Deletes and tag saves go through ExecuteWithRetry, which reloads the timeline after
 * a concurrency conflict and hands the newest timeline to the next chunk or date group.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.DataExport;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DataExport;
using Oblatix.CyveTor.Shared.DataExport.Exporter;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Searching;
using Oblatix.CyveTor.Shared.Tagging;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using Oblatix.CyveTor.Shared.Time;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests
{
    /// <summary>
    /// Keeps no per-call state in fields; every field is assigned once from the constructor.
    /// </summary>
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
        /// <summary>
        /// Performs the actual search; only the private EnumerateAsync calls it.
        /// </summary>
        private readonly ActivitySearcher _activitySearcher;

        public SearchService(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentCache,
            GlobalAppSettings globalAppSettings, ActivityService activityService,
            ReportService reportService, TagService tagService, IUserDatabase userDatabase,
            ServerTagTimelineService serverTagTimelineService, ActivityExporterService activitySearchExporterService,
            TimelinesViewHelper timelinesViewHelper, ActivitySearcher activitySearcher)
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

        /// <summary>
        /// Streams one page for the UI: date markers and activities in descending start-time order,
        /// always followed by exactly one load-more item. With waitForReports set, it first waits,
        /// with a five-second limit per timeline, for the Activity report of each timeline to reach
        /// that timeline's last change sequence, which is null when there is no last change id.
        /// </summary>
        public async IAsyncEnumerable<SearchResponseItem> SearchAsync(SearchQuery query, bool waitForReports, ITranslation translation, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var order = new EnumerateActivitiesOrder(EnumerateActivitiesOrderField.StartTime, EnumerateActivitiesOrderDirection.Desc);

            var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

            if (waitForReports)
            {
                foreach (var timeline in timelines)
                {
                    await _reportService.WaitForReportAsync("Activity", timeline.PublishKey, timeline.GetLastChangeId()?.Sequence,
                        TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false);
                }
            }

            ActivityReportActivity? previousActivity = null;
            ActivityReportActivity? lastActivity = null;
            var activityCount = 0;
            
            // MaxCount is cleared for the inner enumerator because the page limit is applied here,
            // where activities sharing an end time can be kept on the same page.
            await foreach (var searchProgressActivity in EnumerateAsync(query with { MaxCount = null }, timelines, order, cancellationToken).ConfigureAwait(false))
            {
                switch (searchProgressActivity)
                {
                    case ActivitySearchProgress.DateActivitySearchProgress dateProgress:
                        yield return new SearchResponseDateItem(dateProgress.Date);
                        break;
                    case ActivitySearchProgress.MatchedActivityActivitySearchProgress activityProgress:
                        activityCount++;
                        // Past the page limit (MaxCount, default 100), an activity is still
                        // emitted while its end time equals the previous one's, because the next
                        // page starts at the stopping activity's end time. Example with limit 2
                        // and end times 10, 9, 9, 8: the first three are returned, the fourth
                        // becomes lastActivity and the load-more query gets MaxEndTime 8. With
                        // MaxCount 0 there is no previous activity, so the first match ends the
                        // page.
                        if (activityCount > (query.MaxCount ?? 100) && previousActivity?.EndTime != activityProgress.Activity.EndTime)
                        {
                                // This break leaves only the switch; the check after the switch is
                                // what ends the loop.
                                lastActivity = activityProgress.Activity;
                                break;
                        }

                        previousActivity = activityProgress.Activity;
                        yield return SearchResponseActivityItem.Create(activityProgress.Activity, translation);
                        break;
                    // Only the two known progress kinds are expected; any other kind throws and
                    // ends the stream.
                    default:
                        throw new ArgumentOutOfRangeException(nameof(searchProgressActivity));
                }

                if (lastActivity is not null)
                {
                    break;
                }
            }

            // A null query tells the UI there is nothing more to load; otherwise the same query is
            // reissued with MaxEndTime set to the end time of the first activity not shown.
            yield return new SearchResponseLoadMoreItem(lastActivity is not null
                ? query with { MaxEndTime = lastActivity.EndTime.DateTime }
                : null);
        }

        /// <summary>
        /// Builds the search form choices from the user's timelines that have a public change log.
        /// It returns the distinct timeline type names in sorted order and the names of the
        /// environments found in the environment database. It also reports whether the current
        /// device's environment is among them.
        /// </summary>
        public async Task<SearchOptions> GetSearchOptionsAsync(int userId, CancellationToken cancellationToken)
        {
            var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => t.OwnerId == userId && t.PublicChangeLog is not null).ToArray();
            var (environments, isCurrentEnvironmentIncluded) = await GetDevicesAsync(timelines.Select(t => t.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);

            return new SearchOptions(
                timelines.Select(t => t.Schema.Type.Name).Distinct().OrderBy(t => t).ToArray(),
                environments.Select(e => e.Value).ToArray(),
                isCurrentEnvironmentIncluded);
        }

        /// <summary>
        /// Writes matching activities to a file through an exporter opened with the current export
        /// settings. The header is written before any activity, and the exporter is disposed when
        /// the method returns. The base type name is taken from the first matching timeline, so at
        /// least one timeline must match or First throws.
        /// </summary>
        public async Task ExportAsync(SearchQuery query, ExportType exportType, string fileName, CancellationToken cancellationToken)
        {
            var order = new EnumerateActivitiesOrder(EnumerateActivitiesOrderField.StartTime, EnumerateActivitiesOrderDirection.Desc);

            var timelines = await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);
            var (environments, _) = await GetDevicesAsync(timelines.Select(t => t.EnvironmentId).ToArray(), cancellationToken).ConfigureAwait(false);
            await using var exporter = await _activitySearchExporterService.OpenAsync(_globalAppSettings.GetSnapshot().GetExportSettings(), fileName,
                exportType, query.TimelineType, timelines.First().Schema.Type.BaseType?.Name, true, cancellationToken).ConfigureAwait(false);

            await exporter.ExportHeaderAsync(cancellationToken);

            // This overload looks the timelines up again and keeps only matched activities; the
            // query's MaxCount still caps the count. A false result from the exporter stops the
            // export early.
            await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
            {
                var shouldContinue = await ExportActivityAsync(exporter, query, timelines, environments, activity, cancellationToken).ConfigureAwait(false);
                if (!shouldContinue)
                {
                    break;
                }
            }
        }

        private async Task<bool> ExportActivityAsync(ActivityExporter exporter, SearchQuery query, Timeline[] timelines, Dictionary<string, SearchEnvironment> environments,
            ActivityReportActivity activity, CancellationToken cancellationToken)
        {
            // Needed to turn the query's From and To dates into the period bounds passed to the
            // exporter.
            var dayStartShift = (TimeSpan)GetDayStartShift();

            // The environment name comes from the query's environment when one is set. Otherwise
            // it comes from the timeline whose publish key matches the activity, and that timeline
            // must be unique for Single. The dictionary lookup throws if that environment is not
            // in the environment database.
            var shouldContinue = await exporter.ExportActivityAsync(activity,
                    environments[string.IsNullOrEmpty(query.EnvironmentId) ? timelines.Single(t => t.PublishKey == activity.TimelinePublishKey).EnvironmentId : query.EnvironmentId]
                        .Name, query.From.StartDateTime(dayStartShift), query.To.EndDateTime(dayStartShift), cancellationToken)
                .ConfigureAwait(false);
            return shouldContinue;
        }

        /// <summary>
        /// Deletes every matching activity, one timeline at a time. All ids of a timeline are
        /// collected before its first delete, so the deletions do not run while that timeline's
        /// search is still being enumerated. Ids go out in chunks of chunkSize: for example, 2,500
        /// ids with the default give chunks of 1,000, 1,000 and 500. A chunkSize below 1 makes
        /// Chunk throw.
        /// </summary>
        public async Task DeleteAllAsync(SearchQuery query, int chunkSize = 1_000, CancellationToken cancellationToken = default)
        {
            var order = new EnumerateActivitiesOrder(EnumerateActivitiesOrderField.StartTime, EnumerateActivitiesOrderDirection.Desc);

            foreach (var timeline in await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false))
            {
                var activities = await EnumerateAsync(query, timeline, order, cancellationToken).Select(a => a.ActivityId).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                // Each chunk's retry starts from the timeline returned by the previous chunk's
                // delete, so every delete works on the newest version.
                var updatedTimeline = timeline;
                foreach (var activityIdChunk in activities.Chunk(chunkSize))
                {
                    updatedTimeline = await ExecuteWithRetry(updatedTimeline, async tryTimeline =>
                    {
                        var (tagTimeline, _) = await _activityService
                            .DeleteActivitiesAsync(tryTimeline, activityIdChunk, null, cancellationToken)
                            .ConfigureAwait(false);
                        return tagTimeline;
                    }, cancellationToken);
                }
            }
        }

        /// <summary>
        /// Tags the time of every matching activity on the user's server tag timeline, which is
        /// created first if missing. The tag key is built from the single tags of the tag
        /// combination, plus the billable label when isBillable is set. Activities are gathered in
        /// passes limited by the number of end dates, and each pass is saved before the next search
        /// begins.
        /// </summary>
        public async Task TagAllAs(SearchQuery query, int? activityId, string? notes, string tagCombination, bool isBillable, TagMode tagMode, CancellationToken cancellationToken)
        {
            var serverUser = await GetServerUserAsync(query.UserId, cancellationToken).ConfigureAwait(false);
            var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(serverUser, cancellationToken).ConfigureAwait(false);

            var dayStartShift = (TimeSpan)GetDayStartShift(); 
            var order = new EnumerateActivitiesOrder(EnumerateActivitiesOrderField.StartTime, EnumerateActivitiesOrderDirection.Desc);
            var singleTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));
            if (isBillable)
            {
                singleTags = singleTags.Append(TagLabels.Billable).ToArray();
            }
            var displayKey = TagUtil.GetDisplayKey(singleTags);

            // Tag and batch by date
            var timeIntervals = new List<Interval<DateTimeOffset>>();
            DateOnly? currentDate = null;
            var updatedTimeline = tagTimeline;
            var hasMoreActivities = true;

            while (hasMoreActivities)
            {
                hasMoreActivities = false;
                var dateCount = 0;
                // Each pass re-runs the search with the current query; after the first pass, To
                // has been moved back to the end date of the activity that ended the previous
                // pass.
                await foreach (var activity in EnumerateAsync(query, order, cancellationToken).ConfigureAwait(false))
                {
                    var activityEndDate = activity.EndTime.AsEndDateOnly(dayStartShift);
                    
                    // Activities arrive newest first, so an earlier end date marks a new date. The
                    // first activity of the first pass counts because currentDate is still null.
                    // currentDate is kept across passes, so in later passes activities on the
                    // carried-over date add nothing to the count.
                    if (!currentDate.HasValue || activityEndDate < currentDate.Value)
                    {
                        dateCount++;
                    }

                    // Once the count passes 30, the current activity is not added. To is moved to
                    // its end date and another pass follows after the collected intervals are
                    // saved.
                    if (dateCount > 30)
                    {
                        query = query with { To = activity.EndTime.DateTime.ToDateOnly() };
                        hasMoreActivities = true;
                        currentDate = activityEndDate;
                        break;
                    }

                    currentDate = activityEndDate;
                    timeIntervals.Add(new Interval<DateTimeOffset>(activity.StartTime, activity.EndTime));
                }
                
                // Saving once per pass limits how many intervals are held and written at a time;
                // an empty list saves nothing.
                await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, displayKey, notes, updatedTimeline,
                    tagMode, dayStartShift, cancellationToken).ConfigureAwait(false);
                
                // Cleared so the next pass saves only its own intervals.
                timeIntervals.Clear();
            }
        }

        /// <summary>
        /// Applies the same kind of tag key as TagAllAs to intervals supplied by the caller instead
        /// of search results, in one save step.
        /// </summary>
        public async Task TagSelectedAs(int userId, int? activityId, string? notes, string tagCombination, bool isBillable, TagMode tagMode, IEnumerable<Interval<DateTimeOffset>> timeIntervals, CancellationToken cancellationToken)
        {
            var dayStartShift = (TimeSpan)GetDayStartShift();
            
            var serverUser = await GetServerUserAsync(userId, cancellationToken).ConfigureAwait(false);
            var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(serverUser, cancellationToken).ConfigureAwait(false);
            var singleTags = TagUtil.GetAllSingleTagsInSingleCasingFromTagCombination(TagUtil.GetTagCombinationDisplayKeyFromName(tagCombination));
            if (isBillable)
            {
                singleTags = singleTags.Append(TagLabels.Billable).ToArray();
            }
            var displayKey = TagUtil.GetDisplayKey(singleTags);

            // Checked once before saving; ExecuteWithRetry checks again before each attempt.
            cancellationToken.ThrowIfCancellationRequested();
            await SaveTimeTimeIntervalsAsTagsAsync(timeIntervals, activityId, displayKey, notes, tagTimeline,
                tagMode, dayStartShift, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Each interval is turned into date and piece pairs by the day-start-shift helper, and the
        /// pieces are grouped by date. Each group is saved as one batch of tag activities carrying
        /// the same activity id, key and notes. The timeline returned by each save is passed to the
        /// next group's save, so later groups build on earlier ones.
        /// </summary>
        private async Task SaveTimeTimeIntervalsAsTagsAsync(IEnumerable<Interval<DateTimeOffset>> timeIntervals,
            int? activityId, string displayKey, string? notes, Timeline updatedTimeline, TagMode tagMode,
            TimeSpan dayStartShift, CancellationToken cancellationToken)
        {
            foreach (var dateIntervals in timeIntervals
                         .Select(i => GetIntervalsByDate(i.Start, i.End, dayStartShift)).SelectMany(i => i)
                         .GroupBy(i => i.Item1, i => i.Item2))
            {
                var activitiesToSave = dateIntervals
                    .Select(ti => new TagActivityToSave(activityId, displayKey, notes, ti)).ToArray();

                updatedTimeline = await ExecuteWithRetry(updatedTimeline, async timeline =>
                {
                    var result = await _tagService
                        .SaveAsync(timeline, activitiesToSave, tagMode, ownerEmail: null, cancellationToken)
                        .ConfigureAwait(false);
                    return result.UpdatedTimeline;
                }, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Hands the split to DayStartShiftHelper, passing ActivityTimeInterval.CreateValidOrNull
        /// as the factory for each piece.
        /// </summary>
        private IEnumerable<(DateOnly, ActivityTimeInterval)> GetIntervalsByDate(DateTimeOffset startTime, DateTimeOffset endTime, TimeSpan dayStartShift)
        {
            return DayStartShiftHelper.GetIntervalsByDate(startTime, endTime, dayStartShift,
                ActivityTimeInterval.CreateValidOrNull);
        }

        /// <summary>
        /// Looks up the query's timelines itself and yields only matched activities, dropping date
        /// markers.
        /// </summary>
        public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query, EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var timelines= await GetTimelinesAsync(query, cancellationToken).ConfigureAwait(false);

            await foreach (var activity in EnumerateAsync(query, timelines, order, cancellationToken))
            {
                if (activity is ActivitySearchProgress.MatchedActivityActivitySearchProgress matchedProgress)
                {
                    yield return matchedProgress.Activity;
                }
            }
        }

        /// <summary>
        /// Same filtering for one given timeline, skipping the timeline lookup; DeleteAllAsync uses
        /// it to collect ids per timeline.
        /// </summary>
        public async IAsyncEnumerable<ActivityReportActivity> EnumerateAsync(SearchQuery query, Timeline timeline,
            EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            await foreach (var activityWithTag in EnumerateAsync(query, [timeline], order, cancellationToken))
            {
                if (activityWithTag is ActivitySearchProgress.MatchedActivityActivitySearchProgress matchedProgress)
                {
                    yield return matchedProgress.Activity;
                }
            }
        }

        /// <summary>
        /// Asks ActivitySearcher for progress over the given timelines, from the shifted start of
        /// From up to MaxEndTime, or up to the shifted end of To when MaxEndTime is not set. The
        /// query's filter, order and untagged-only flag are passed along.
        /// </summary>
        private async IAsyncEnumerable<ActivitySearchProgress> EnumerateAsync(SearchQuery query, Timeline[] timelines,
            EnumerateActivitiesOrder order, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            var dayStartShift = (TimeSpan)GetDayStartShift();

            var progress = _activitySearcher.SearchWithProgressAsync(
                new ActivitySearcherQuery(timelines.Select(t => t.TimelineKey).ToArray(),
                    query.From.StartDateTime(dayStartShift), query.MaxEndTime ?? query.To.EndDateTime(dayStartShift), query.Filter, order,
                    query.OnlyUntagged), cancellationToken);

            // Counts only matched items; date items pass through uncounted and unlimited.
            var activityCount = 0;
            await foreach (var searchProgressActivity in progress)
            {
                if (searchProgressActivity is ActivitySearchProgress.MatchedActivityActivitySearchProgress matchedProgress)
                {
                    activityCount++;
                    // A null MaxCount means int.MaxValue. Example with MaxCount 2: the third match
                    // ends the stream without being yielded.
                    if (activityCount > (query.MaxCount ?? int.MaxValue))
                    {
                        break;
                    }

                    // MaxEndTime is inclusive. Activities ending after it were already
                    // returned on an earlier page, so they are skipped here, although they still
                    // count toward MaxCount.
                    if (query.MaxEndTime is not null && matchedProgress.Activity.EndTime.DateTime > query.MaxEndTime)
                    {
                        continue;
                    }
                }

                yield return searchProgressActivity;
            }
        }

        /// <summary>
        /// Selects the user's timelines that have a public change log. An empty TimelineType or
        /// EnvironmentId drops that criterion, so it matches any type or environment. The result
        /// can be empty.
        /// </summary>
        private async Task<Timeline[]> GetTimelinesAsync(SearchQuery query, CancellationToken cancellationToken)
        {
            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            return timelines
                .Where(t => t.OwnerId == query.UserId &&
                            (string.IsNullOrEmpty(query.TimelineType) || t.Schema.Type.Name == query.TimelineType) &&
                            (string.IsNullOrEmpty(query.EnvironmentId) || t.EnvironmentId == query.EnvironmentId) &&
                            t.PublicChangeLog is not null)
                .ToArray();
        }

        private async Task<ServerUser> GetServerUserAsync(int userId, CancellationToken cancellationToken)
        {
            var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // Single throws unless exactly one user has this id.
            return users.Single();
        }

        /// <summary>
        /// Maps the given environment ids to entries keyed by id, with names from
        /// TimelinesViewHelper. The helper also receives the current device's environment id and,
        /// on demand, the stored device display name. Ids missing from the environment database get
        /// no entry, and ToDictionary throws if the database returns an id twice.
        /// </summary>
        private async Task<(Dictionary<string, SearchEnvironment> environments, bool isCurrentEnvironmentIncluded)> GetDevicesAsync(
            IEnumerable<string> timelinesEnvironmentIds, CancellationToken cancellationToken)
        {
            // A set, so the check for each database row is a hash lookup.
            var environmentIds = timelinesEnvironmentIds.ToHashSet();
            var snapshot = _globalAppSettings.GetSnapshot();
            var deviceInfo = snapshot.GetEnvironment();
            var environments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(e => environmentIds.Contains(e.Environment.EnvironmentId))
                .Select(e => new SearchEnvironment(e.Environment.EnvironmentId,
                    _timelinesViewHelper.GetDeviceName(e.Environment.EnvironmentId, deviceInfo.EnvironmentId,
                        () => e.DeviceDisplayName)))
                .ToDictionary(e => e.EnvironmentId, e => e);

            // Tells whether the current device's environment is among the returned entries.
            return (environments, environments.ContainsKey(deviceInfo.EnvironmentId));
        }
        /// <summary>
        /// Repeat operation that can executed with concurrency error.
        /// </summary>
        private async Task<Timeline> ExecuteWithRetry(Timeline timeline, Func<Timeline, Task<Timeline>> executeAsync,
            CancellationToken cancellationToken)
        {
            // Counts failed attempts: the third DBConcurrencyException is rethrown, so the
            // operation runs at most three times.
            var concurrencyErrorCount = (byte)0;
            while (true)
            {
                try
                {
                    // Cancellation is checked before every attempt, including retries.
                    cancellationToken.ThrowIfCancellationRequested();
                    return await executeAsync(timeline).ConfigureAwait(false);
                }
                catch (DBConcurrencyException)
                {
                    if (++concurrencyErrorCount == 3)
                    {
                        throw;
                    }

                    // The timeline is reloaded by key to get its current version before the next
                    // attempt. The reload uses CancellationToken.None, so it completes even after
                    // cancellation, and the next loop turn then throws. A missing timeline ends
                    // the retries with InvalidOperationException.
                    timeline = await _timelineService
                        .GetTimelineAsync(timeline.TimelineKey, CancellationToken.None)
                        .ConfigureAwait(false) ?? throw new InvalidOperationException($"Timeline {timeline.TimelineKey} not found!");
                }
            }
        }

        /// <summary>
        /// Read from a fresh settings snapshot on each call; callers convert the result to TimeSpan
        /// with an explicit cast.
        /// </summary>
        private DayStartShift GetDayStartShift() =>
            _globalAppSettings.GetSnapshot().GetDayStartShift();
    }
}
