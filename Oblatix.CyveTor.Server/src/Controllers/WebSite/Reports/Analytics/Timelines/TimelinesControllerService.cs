/*
 * Serves the timeline report pages: it lists the timelines for a team or users on a day, returns
 * one timeline's activities and groups for a day window or as incremental updates, and handles
 * screenshot listing, thumbnail generation and deletion, plus deletion of activity ranges. Every
 * public method works only through the injected services held in read-only fields, so no state is
 * shared between calls beyond what those services keep. The last-change string returned by
 * GetActivities or GetActivityUpdates is what callers pass back as lastChange on the next request,
 * so it must be kept opaque and passed back unchanged. Screenshot listing and thumbnail generation
 * take their data-fetching step as a delegate from the caller, and this class only turns the
 * outcome into an HTTP result.
 */
using Autofac.Features.OwnedInstances;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.Reporting.Activities;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Logging;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.Screenshots.Storage;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Entities;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Events;
using Oblatix.CyveTor.Shared.Screenshots.Storage.Helpers;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Oblatix.CyveTor.Shared.TimelineEntities;
using Oblatix.CyveTor.Shared.TranslationServices;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Reactive;
using System.Security;
using Oblatix.CyveTor.Server.Controllers.Shared;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class TimelinesControllerService
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ITimelineService _timelineService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly IActivityReader _activityReader;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly ErrorHelper _errorHelper;
    private readonly ScreenshotCaptureFileService _screenshotCaptureFileService;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly ReportService _reportService;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly ScreenshotStorageService _screenshotStorageService;
    private readonly ActivityService _activityService;
    private readonly IUserAccessor _userAccessor;
    private readonly TranslationCache _translationCache;
    /// <summary>
    /// The three readers below are picked in GetActivities by the kind of timeline: auto-tag
    /// timelines, timelines without an external source, and timelines with an external source.
    /// </summary>
    private readonly AutoTagActivityReader _autoTagActivityReader;
    private readonly LocalActivityReaderWithCaching _localActivityReader;
    private readonly ExternalSourceActivityReaderWithCaching _externalSourceActivityReader;

    /// <summary>
    /// Receives every dependency through constructor injection and only stores them; nothing is
    /// fetched or validated here.
    /// </summary>
    public TimelinesControllerService(
        GlobalAppSettings globalAppSettings,
        ITimelineService timelineService,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelineServiceHelper timelineServiceHelper,
        IActivityReader activityReader,
        TimelinesViewHelper timelinesViewHelper,
        ErrorHelper errorHelper,
        ScreenshotCaptureFileService screenshotCaptureFileService,
        TimelineHandlerHelper timelineHandlerHelper,
        ReportService reportService,
        ScreenshotsDatabase screenshotsDatabase,
        ScreenshotStorageService screenshotStorageService,
        ActivityService activityService,
        IUserAccessor userAccessor,
        TranslationCache translationCache,
        AutoTagActivityReader autoTagActivityReader,
        LocalActivityReaderWithCaching localActivityReader,
        ExternalSourceActivityReaderWithCaching externalSourceActivityReader
        )
    {
        _globalAppSettings = globalAppSettings;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineService = timelineService;
        _activityReader = activityReader;
        _timelinesViewHelper = timelinesViewHelper;
        _errorHelper = errorHelper;
        _screenshotCaptureFileService = screenshotCaptureFileService;
        _timelineHandlerHelper = timelineHandlerHelper;
        _reportService = reportService;
        _screenshotsDatabase = screenshotsDatabase;
        _screenshotStorageService = screenshotStorageService;
        _activityService = activityService;
        _userAccessor = userAccessor;
        _translationCache = translationCache;
        _autoTagActivityReader = autoTagActivityReader;
        _localActivityReader = localActivityReader;
        _externalSourceActivityReader = externalSourceActivityReader;
    }

    #region Timelines

    /// <summary>
    /// Builds the list of users and their timelines shown for a team or a set of users on one date,
    /// together with the day-start shift the page needs to lay out the day.
    /// </summary>
    public async Task<TimelinesResult> GetTimelines(
        string[] timelineTypes,
        int? teamId,
        string?[] userIds,
        DateOnly date,
        CancellationToken cancellationToken)
    {
        var userEnvironments = await _timelinesViewHelper.GetUserEnvironmentsAsync(timelineTypes, teamId, userIds, false, false, cancellationToken).ConfigureAwait(false);

        var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

        // Archived users are dropped only when they have no data on the requested date, so an
        // archived user who still has data for that day stays visible.
        var users = await _timelinesViewHelper.FilterOutArchivedUsersWithNoDataAsync(userEnvironments, date, cancellationToken).ConfigureAwait(false);

        return new TimelinesResult(dayStartShift, users);
    }

    /// <summary>
    /// Returns the changes to one timeline since the lastChange marker, limited to the fromTime to
    /// toTime window. It throws NotFoundException when the key is unknown, and
    /// InvalidOperationException when the timeline has no last change id to report back.
    /// </summary>
    public async Task<ActivityUpdateModel> GetActivityUpdates(
        string timelineKey,
        DateTime fromTime,
        DateTime toTime,
        string lastChange,
        CancellationToken cancellationToken)
    {
        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
            ?? throw new NotFoundException("Timeline " + timelineKey + " not found");

        // The Activity report's subscription position, or null when no report exists, goes into
        // the query together with the parsed lastChange marker.
        var report = await _reportService.GetReportAsync("Activity", timeline.PublishKey, cancellationToken).ConfigureAwait(false);
        var subscriptionPosition = report?.SubscriptionPosition;

        var query = new GetUpdatesQuery(
            timelineKey,
            RandomSequence.Parse(lastChange),
            subscriptionPosition,
            fromTime,
            toTime,
            loadComputerUsageActivities: true);

        var options = new GetUpdatesOptions(false, int.MaxValue);

        var updates = await _activityReader.GetUpdatesAsync(query, options, cancellationToken);

        // Group lists in the update carry only group ids, so they must be filled with group
        // objects before CreateGroups reads their colours.
        FillGroupListUpdatesWithRelatedGroupsAsync(updates);

        // When the update contains any group lists, CreateGroups returns only those and ignores
        // the plain groups.
        var groups = CreateGroups(updates.CreatedOrUpdatedGroupLists.Values, updates.CreatedOrUpdatedGroups.Values);

        // Both the Tag and the AutoTag schema count as tag timelines, and the activity view models
        // are built differently for them.
        var isTagTimeline = timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name);

        // One factory is shared by all activities in this response, so ids calculated for them
        // come from the same instance.
        var calculatedActivityIdFactory = new CalculatedActivityIdFactory();

        var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
        // Each activity is clipped to the requested window before sorting. For example, with a
        // window from 06:00 to 18:00, an activity from 05:30 to 06:20 is shown as 06:00 to 06:20,
        // and one from 17:50 to 18:40 as 17:50 to 18:00.
        var activities = updates.CreatedOrUpdatedActivities
            .Values
            .Select(a => new TimelineDetailsActivityViewModel(
                a,
                a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                isTagTimeline,
                timeline.Schema.Type.Name,
                translation,
                calculatedActivityIdFactory))
            .OrderBy(a => a.StartTime)
            .ToArray();

        // The returned marker is the timeline's current last change id, not one taken from the
        // update set, so the next call asks for changes after this point.
        var version = timeline.GetLastChangeId() ?? throw new InvalidOperationException("Last change id should not be null");

        var newLastChange = version.Format();
        return new ActivityUpdateModel(
            activities,
            updates.DeletedActivityIds.Select(id => id.ToString()).ToArray(),
            groups,
            updates.DeletedGroupIds.Select(id => id.ToString()).ToArray(),
            newLastChange);
    }

    /// <summary>
    /// Loads all activities and groups of one timeline for the reporting day of a date. It checks
    /// read access first and then picks one of three readers depending on the schema and on whether
    /// the timeline has an external source.
    /// </summary>
    public async Task<TimelineDetailsViewModel> GetActivities(
        string timelineKey,
        DateOnly date,
        string lastChange,
        string? cacheId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The window is the real start and end of the date after applying the configured
            // day-start shift, so a reporting day can begin at an hour other than midnight.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();
            DateTime fromTime = date.RealDayStartTime(dayStartShift);
            DateTime toTime = date.RealDayEndTime(dayStartShift);

            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken) ?? throw new NotFoundException("Timeline does not exist: " + timelineKey);

            var isTagTimeline = timeline.Schema.Type.Name.IsAnyOf(ChangeLogSchemas.Tag.Type.Name, ChangeLogSchemas.AutoTag.Type.Name);
            // An environment is looked up only when the timeline names one. Otherwise null is
            // passed on, and the device display name is derived without it.
            var environment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken);

            var hasAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline.OwnerId,
                timeline.GetDeviceDisplayName(environment),
                timeline.EnvironmentId,
                TimelineAccessType.Read,
                cancellationToken);

            // Denied access is raised as an exception rather than returned as a result, so the
            // catch block below also logs it before rethrowing.
            if (!hasAccess)
            {
                throw new SecurityException("Not allowed.");
            }

            var activities = new List<TimelineDetailsActivityViewModel>();
            var groups = new List<TimelineDetailsGroupViewModel>();
            // Auto-tag timelines are read by schema name first, before the source check, so they
            // never reach the local or external branches.
            if (timeline.Schema.Type.Name == "CyveTor/AutoTags")
            {
                var foundActivities = await _autoTagActivityReader
                    .GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken)
                    .ConfigureAwait(false);
                var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
                var calculatedActivityIdFactory = new CalculatedActivityIdFactory();
                activities.AddRange(foundActivities
                    .Select(a => new TimelineDetailsActivityViewModel(
                        a,
                        a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                        a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                        isTagTimeline,
                        timeline.Schema.Type.Name,
                        translation,
                        calculatedActivityIdFactory))
                    .OrderBy(a => a.StartTime)
                    .ToArray());
                // Groups are gathered from the activities themselves, and Distinct removes repeats
                // when many activities share one group or group list.
                groups.AddRange(CreateGroups(
                    foundActivities.Where(a => a.GroupList != null).Select(a => a.GroupList!).Distinct().ToArray(),
                    foundActivities.Where(a => a.Group != null).Select(a => a.Group!).Distinct().ToArray()));
            }
            else if (timeline.Source == null)
            {
                ActivityReportActivity[] foundActivities;
                // With no lastChange marker, the cached local reader is used. With a marker, the
                // code first waits for the Activity report to reach that sequence and then reads
                // directly.
                if (string.IsNullOrEmpty(lastChange))
                {
                    foundActivities = await _localActivityReader
                        .GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken)
                        .ConfigureAwait(false);
                }
                else
                {
                    // Waits at most five seconds for the report to catch up with the sequence
                    // parsed from lastChange.
                    var report = await _reportService.WaitForReportAsync(
                        "Activity",
                        timeline.PublishKey,
                        RandomSequence.Parse(lastChange).Sequence,
                        TimeSpan.FromSeconds(5),
                        cancellationToken);
                    // A report that does not arrive in time yields an empty activity list instead
                    // of an error, so the response then carries no activities for the day.
                    if (report == null)
                    {
                        foundActivities = [];
                    }
                    else
                    {
                        var activityQuery = new GetActivitiesQuery.General([timeline.TimelineKey], fromTime, toTime);
                        foundActivities = await _activityReader.GetAsync(activityQuery, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
                    }
                }

                // Applies the overnight filter with the same day-start shift that produced the
                // window, before any clipping happens.
                foundActivities = OvernightActivityFilter.Get(foundActivities, dayStartShift).ToArray();
                var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken);
                var calculatedActivityIdFactory = new CalculatedActivityIdFactory();
                activities = foundActivities
                    .Select(a => new TimelineDetailsActivityViewModel(
                        a,
                        a.StartTime.DateTime < fromTime ? fromTime : a.StartTime.DateTime,
                        a.EndTime.DateTime > toTime ? toTime : a.EndTime.DateTime,
                        isTagTimeline,
                        timeline.Schema.Type.Name,
                        translation,
                        calculatedActivityIdFactory))
                    .OrderBy(a => a.StartTime)
                    .ToList();
                groups.AddRange(CreateGroups(
                    foundActivities.Where(a => a.GroupList != null).Select(a => a.GroupList!).Distinct().ToArray(),
                    foundActivities.Where(a => a.Group != null).Select(a => a.Group!).Distinct().ToArray()));
            }
            else
            {
                // External-source activities are added in the order the reader returns them. They
                // are not sorted, and they are never treated as tag activities.
                var foundActivities = await _externalSourceActivityReader
                    .GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken)
                    .ConfigureAwait(false);
                var externalGroups = new Dictionary<string, TimelineDetailsGroupViewModel>();
                foreach (var activity in foundActivities)
                {
                    activities.Add(new TimelineDetailsActivityViewModel(
                        activity,
                        activity.StartTime.DateTime < fromTime ? fromTime : activity.StartTime.DateTime,
                        activity.EndTime.DateTime > toTime ? toTime : activity.EndTime.DateTime,
                        false));

                    // TryAdd keeps the first group seen for each GroupId, so later activities with
                    // the same id but a different name or colour do not change the group shown.
                    externalGroups.TryAdd(activity.Group.GroupId, new TimelineDetailsGroupViewModel
                    {
                        GroupId = activity.Group.GroupId,
                        DisplayName = activity.Group.Name,
                        Color = "#" + activity.Group.Color,
                    });
                }

                groups.AddRange(externalGroups.Values);
            }

            // The fifth argument is true for external and auto-tag timelines. The last change id
            // is left out for ComputerUsage timelines and is null when the timeline has none.
            return new TimelineDetailsViewModel(
                timeline.TimelineKey,
                timeline.Schema.Type.Name,
                TimelinesViewHelper.GetTimelineTypeName(timeline),
                false,
                timeline.Source != null || timeline.Schema.Type.Name == "CyveTor/AutoTags",
                timeline.Schema.Type.Name == "CyveTor/ComputerUsage" ? null : timeline.GetLastChangeId()?.Format(),
                groups.ToArray(),
                activities.ToArray());
        }
        catch (Exception ex) when (!ex.IsCancelledBy(cancellationToken))
        {
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(ex, timelineKey, cancellationToken));
            throw;
        }
    }

    /// <summary>
    /// Returns the personal timelines of whoever owns the environment, or null when the environment
    /// does not exist or has no owner.
    /// </summary>
    public async Task<PersonalTimelinesResult?> GetTimelinesForEnvironment(
        string environmentId,
        CancellationToken cancellationToken)
    {
        var environment = await _timelineEnvironmentDatabase.GetAsync(environmentId, cancellationToken);
        if (environment?.OwnerId == null)
        {
            return null;
        }

        return await _timelinesViewHelper.GetPersonalTimelineResultAsync(environment.OwnerId.ToString()!, false, _globalAppSettings.GetSnapshot().GetDayStartShift(), cancellationToken);
    }

    #endregion Timelines

    #region Screenshots

    /// <summary>
    /// The caller-supplied delegate does the actual lookup. This method only maps its outcome to an
    /// HTTP result.
    /// </summary>
    public async Task<ActionResult<ScreenshotListModel>> GetScreenshotsForDay(
        string environmentId,
        DateTimeOffset? fromTime,
        DateTimeOffset? toTime,
        string updatedAfterTimestamp,
        Func<DateTimeOffset?, DateTimeOffset?, string, string, CancellationToken, Task<ScreenshotHelperResult>> getScreenshots,
        CancellationToken cancellationToken)
    {
        var result = await getScreenshots(fromTime, toTime, environmentId, updatedAfterTimestamp, cancellationToken).ConfigureAwait(false);

        // An error result is returned only when the delegate supplies both a non-empty message and
        // a status code. Otherwise the document is assumed to be present.
        if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode != null)
        {
            return new ObjectResult(result.Error.ErrorMessage)
            {
                StatusCode = result.Error.StatusCode.Value,
            };
        }

        // Item2 of Updates holds the screenshot diffs, mapped to resources, and Item1 is passed as
        // the list's third argument. Both are null when Updates is null.
        return ScreenshotListModel.CreateListScreenshots(result.Document!, result.Updates?.Item2.Select(CreateScreenshotResource).ToArray(), result.Updates?.Item1);
    }

    /// <summary>
    /// Takes a comma-separated list of screenshot URLs and generates thumbnails for each one in
    /// turn. It returns the combined screenshot diffs, or the first error it meets.
    /// </summary>
    public async Task<ActionResult<ScreenshotListModel>> GenerateThumbnails(
        string urls,
        string environmentId,
        Func<string, DateTimeOffset, CancellationToken, Task<ScreenshotHelperResult>> generateThumbnails,
        CancellationToken cancellationToken)
    {
        var diff = new List<ScreenshotListUpdateDiff>();
        cancellationToken.ThrowIfCancellationRequested();

        // Empty entries are dropped, so a trailing comma such as "a.png," yields one URL.
        foreach (var url in urls.Split(",", StringSplitOptions.RemoveEmptyEntries))
        {
            // The query string is cut off and only the file name is parsed, for example
            // "x/y/name.png?v=2" becomes "name.png". Only the capture time is used from the parse.
            var canParse = CaptureFileHelper.TryParseFileName(Path.GetFileName(url.Split('?')[0]), out var time, out var width, out _, out _, out _, out _, out _);
            // The first unparsable URL ends the whole request with 400. Thumbnails already
            // generated for earlier URLs are not reported back.
            if (!canParse)
            {
                return new ObjectResult("Invalid resource.")
                {
                    StatusCode = 400,
                };
            }

            // Cancellation is checked between every step, so a long list of URLs stops promptly
            // without starting further generation.
            cancellationToken.ThrowIfCancellationRequested();

            var result = await generateThumbnails(environmentId, time, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(result.Error?.ErrorMessage) && result.Error.StatusCode != null)
            {
                return new ObjectResult(result.Error.ErrorMessage)
                {
                    StatusCode = result.Error.StatusCode.Value,
                };
            }

            cancellationToken.ThrowIfCancellationRequested();

            // The null-forgiving operator means a result without updates is expected not to reach
            // this line.
            diff.AddRange(result.Updates?.Item2!);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // The thumbnail response carries no timestamp, unlike the day listing.
        return CreateGenerateThumbnails(environmentId, diff.Select(CreateScreenshotResource).ToArray(), null);
    }

    /// <summary>
    /// Deletes one screenshot named by its image URL. It answers 400 when screenshots are disabled,
    /// 500 when the environment is missing or ownerless, and 404 when the owner has no screenshot
    /// document.
    /// </summary>
    public async Task<IActionResult> DeleteScreenshot(
        DeleteThumbnailViewModel requestData,
        CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return new ObjectResult("Screenshots disabled.") { StatusCode = 400 };
        }

        var environment = await _timelineEnvironmentDatabase.GetAsync(requestData.EnvironmentId, cancellationToken);
        if (environment?.OwnerId == null)
        {
            return new StatusCodeResult(StatusCodes.Status500InternalServerError);
        }

        var userId = environment.OwnerId.Value;
        var screenshotDocument = await _screenshotsDatabase.GetAsync(
            userId.ToString(),
            environment.Environment.EnvironmentId,
            cancellationToken);

        if (screenshotDocument == null)
        {
            return new StatusCodeResult(StatusCodes.Status404NotFound);
        }

        // The query string is stripped before parsing, and the capture file is rebuilt from the
        // owner id, the storage id and the fields encoded in the file name.
        var screenshotParam = requestData.Image.Split('?')[0];
        var screenshot = ParseScreenshotFromParameters(screenshotParam, userId, screenshotDocument.StorageId);
        if (screenshot == null)
        {
            throw new OperationValidationException($"Failed to parse screenshot name '{requestData.Image} or {screenshotParam}'");
        }

        // The deletion is recorded with the User reason.
        await _screenshotCaptureFileService.DeleteCaptureFileAsync(screenshot, ScreenshotDeleteReason.User, cancellationToken);

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    /// <summary>
    /// Deletes screenshots in the selected time ranges for each listed timeline. The required
    /// access is Write when the caller owns the timeline and EditContent when someone else does.
    /// </summary>
    public async Task<IActionResult> DeleteScreenshotsInRange(DeleteInRangeDto deleteScreenshotsDto, CancellationToken cancellationToken)
    {
        var screenshotsSettings = _globalAppSettings.GetSnapshot().GetScreenshotsSettings();

        if (!screenshotsSettings.Enabled)
        {
            return new ObjectResult("Screenshots disabled.") { StatusCode = 400 };
        }

        if (deleteScreenshotsDto.TimelineKeys == null)
        {
            throw new ArgumentNullException(nameof(deleteScreenshotsDto.TimelineKeys));
        }

        // Timelines are handled one after another. A 404 for a later key returns after earlier
        // timelines' screenshots have already been deleted.
        foreach (var timelineKey in deleteScreenshotsDto.TimelineKeys)
        {
            var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                           ?? throw new NotFoundException("Timeline " + timelineKey + " not found");
            var accessType = timeline.OwnerId != _userAccessor.User.UserId ? TimelineAccessType.EditContent : TimelineAccessType.Write;

            // The owner and environment are taken from the helper's result, not from the raw
            // timeline, and the helper receives the access type chosen above.
            var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, accessType, IncludeTimelineSourceType.WithPublicChangeLog, cancellationToken);
            var userId = timelineResult.Owner.UserId;
            var screenshotDocument = await _screenshotsDatabase.GetAsync(userId.ToString(), timelineResult.TimelineEnvironment.Environment.EnvironmentId, cancellationToken);
            if (screenshotDocument == null)
            {
                return new StatusCodeResult(StatusCodes.Status404NotFound);
            }

            // The same selections are applied to every timeline's screenshot storage.
            await DeleteScreenshotsAsync(userId, screenshotDocument.StorageId, deleteScreenshotsDto.Selections, cancellationToken).ConfigureAwait(false);
        }

        return new StatusCodeResult(StatusCodes.Status200OK);
    }

    #endregion Screenshots

    /// <summary>
    /// Deletes activities in the selected ranges of exactly one timeline. It returns the new last
    /// change for that timeline, or an empty array when the delete produced no changes.
    /// </summary>
    public async Task<TimelineLastChangeViewModel[]> DeleteForTimelineAsync(
        DeleteInRangeDto deleteTimelineActivitiesDto,
        CancellationToken cancellationToken)
    {
        if (deleteTimelineActivitiesDto.TimelineKeys == null)
        {
            throw new ArgumentNullException(nameof(deleteTimelineActivitiesDto.TimelineKeys));
        }

        // Single throws unless exactly one timeline key is given.
        var timelineKey = deleteTimelineActivitiesDto.TimelineKeys.Single();

        var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken)
                       ?? throw new NotFoundException("Timeline " + timelineKey + " not found");
        // Owners need Write access, while anyone else needs EditContent, the same rule used for
        // deleting screenshots.
        var accessType = timeline.OwnerId != _userAccessor.User.UserId ? TimelineAccessType.EditContent : TimelineAccessType.Write;

        var timelineResult = await _timelineHandlerHelper.GetTimelineAsync(
                   timeline,
                   accessType,
                   IncludeTimelineSourceType.WithPublicChangeLog,
                   cancellationToken);

        if (timelineResult == null)
        {
            throw new OperationValidationException($"Failed to get timeline with key {deleteTimelineActivitiesDto.TimelineKeys}");
        }

        // Each selection's start and end JSON time values become a DateTimeSeconds interval, and
        // all intervals are removed in one call.
        var result = await _activityService.DeleteActivitiesAsync(
            timelineResult.Timeline,
            [.. deleteTimelineActivitiesDto.Selections
                .Select(s => Interval.Create<DateTimeSeconds>(JsonHelper.FromJsonDateTime(s.Start), JsonHelper.FromJsonDateTime(s.End)))],
            cancellationToken);

        // Only the last change of the returned list is reported, because that is the marker the
        // client needs for its next update request.
        return result.Item2.Any() ? [new TimelineLastChangeViewModel(result.Item1.TimelineKey, result.Item2.Last().ChangeId.Format())] : [];
    }

    #region Private Methods

    /// <summary>
    /// Replaces each group list's ids with the matching group objects from the same update result.
    /// It relies on every listed id being among that result's created or updated groups.
    /// </summary>
    private void FillGroupListUpdatesWithRelatedGroupsAsync(ActivityUpdateResult result)
    {
        foreach (var groupList in result.CreatedOrUpdatedGroupLists.Values)
        {
            groupList.Groups = groupList.GroupIds.Select(id => result.CreatedOrUpdatedGroups[id]).ToArray();
        }
    }

    private ScreenshotListModel CreateGenerateThumbnails(string environmentId, ScreenshotModel[] screenshots, string? timestamp)
    {
        return new ScreenshotListModel(environmentId, screenshots, timestamp);
    }

    /// <summary>
    /// Width and height give a size only when both are known, otherwise the size is null. The
    /// offset passed is the Hours part of the capture time's offset, so +05:30 gives 5, and it is 0
    /// when there is no key.
    /// </summary>
    private ScreenshotModel CreateScreenshotResource(ScreenshotListUpdateDiff update)
    {
        var screenshotSize = update.Key?.Width != null && update.Key?.Height != null
            ? ScreenshotSizeModel.GetScreenshotSize(update.Key.Width.Value, update.Key.Height.Value)
            : null;

        return new ScreenshotModel(
            update.Key?.Time.DateTime,
            screenshotSize,
            update.Key?.ApplicationChanged ?? false,
            update.ScreenshotFileUrl,
            update.ThumbnailUrl,
            update.Key?.Time.Offset.Hours ?? 0);
    }

    /// <summary>
    /// Group lists take priority: if there is at least one, the plain groups are ignored entirely
    /// and only group lists are returned.
    /// </summary>
    private TimelineDetailsGroupViewModel[] CreateGroups(ICollection<ReportGroupList> groupLists, ICollection<ReportGroup> groups)
    {
        if (groupLists.Count > 0)
        {
            // A group list's colour comes from TagUtil using its own colour and those of its
            // member groups, while its raw colour is used as the icon hash.
            return groupLists.Select(gl => new TimelineDetailsGroupViewModel
            {
                Key = gl.Key,
                ReportGroupType = gl.ReportGroupType,
                GroupId = gl.GroupListId.ToString(),
                DisplayName = TagUtil.GetTagCombinationDisplayName(gl.Name),
                IsBillable = TagLabels.IsBillable(gl.Name),
                Color = "#" + TagUtil.GetColor(gl.Color, gl.Groups, g => g.Color, g => g.SkipColor),
                IconHash = gl.Color
            }).ToArray();
        }

        // A plain group's icon hash is computed from its 16-pixel icon when it has one, and falls
        // back to its colour otherwise.
        return groups.Select(g => new TimelineDetailsGroupViewModel
        {
            Key = g.Key,
            ReportGroupType = g.ReportGroupType,
            GroupId = g.GroupId.ToString(),
            DisplayName = g.Name,
            Color = "#" + g.Color,
            IconHash = g.Icon16 == null ? g.Color : HashHelper.GetIconHash(g.Icon16),
            IsBillable = g.IsBillable,
        }).ToArray();
    }

    /// <summary>
    /// Rebuilds a capture file from the fields encoded in the file name, or returns null when the
    /// name does not parse.
    /// </summary>
    private CaptureFile? ParseScreenshotFromParameters(string screenshotParam, int userId, string storageId)
    {
        var filename = Path.GetFileName(screenshotParam);
        if (CaptureFileHelper.TryParseFileName(filename, out var time, out var width, out var height, out var duration, out var appChanged, out var extension, out _))
        {
            return _screenshotStorageService.CreateCaptureFile(userId, storageId, time, width, height, duration, appChanged, extension);
        }

        return null;
    }

    /// <summary>
    /// Collects the capture files of all ranges first and only then deletes them. A range whose
    /// lookup returns null throws before anything has been deleted.
    /// </summary>
    private async Task DeleteScreenshotsAsync(int? userId, string storageId, Interval<long>[] selections, CancellationToken cancellationToken)
    {
        var captureFiles = new List<CaptureFile>();

        foreach (var selection in selections)
        {
            var from = JsonHelper.FromJsonDateTime(selection.Start);
            var to = JsonHelper.FromJsonDateTime(selection.End);

            // Files are requested in ascending time order for each selection, and the selections
            // are processed in the order given.
            var files = await _screenshotCaptureFileService.GetScreenshotsInRangeAsync(userId, storageId, from, to, CaptureFileOrder.AscendingByTime, cancellationToken);
            if (files == null)
            {
                throw new OperationValidationException($"Failed to get screenshots between {from} and {to}");
            }

            captureFiles.AddRange(files);
        }

        foreach (var captureFile in captureFiles)
        {
            // The deletion is recorded with the SizeLimit reason.
            await _screenshotCaptureFileService.DeleteCaptureFileAsync(captureFile, ScreenshotDeleteReason.SizeLimit, cancellationToken);
        }
    }

    #endregion Private Methods
}
