/*
 * Builds the user, environment and timeline tree that the website shows, and prunes it for report
 * views. GetUserEnvironmentsAsync is the core. It loads the website's timelines and keeps those
 * the analytics service applies to the given team or users. It adds virtual productivity and
 * category timelines, then groups everything by owner and environment, using display properties
 * and the saved device order. The personal-result, new-timeline check and archived-user filter all
 * work on that tree. The translation is loaded once, blocking, in the constructor; display names
 * and the server label read it.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared;

/// <summary>
/// Callers must construct it through the constructor so that the translation is loaded before any
/// method that reads it runs.
/// </summary>
public class TimelinesViewHelper
{
    private readonly AnalyticsService _analyticsService;
    private readonly GlobalAppSettings _appSettings;
    private readonly ScreenshotsDatabase _screenshotsDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly ITimelineService _timelineService;
    private readonly IUserDatabase _userDatabase;
    private readonly ITimelineViewPropertiesReader _timelineViewPropertiesReader;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;
    private readonly TimelinesHandlerHelper _timelinesHandlerHelper;
    /// <summary>
    /// Assigned by Init during construction; GetUserEnvironmentsAsync, GetTimelineDisplayName and
    /// GetDeviceName read its Mapper and assume it is already set.
    /// </summary>
    private Translation _translation = null!;

    public TimelinesViewHelper(TimelinesHandlerHelper timelinesHandlerHelper, AnalyticsService analyticsService, GlobalAppSettings appSettings,
        ScreenshotsDatabase screenshotsDatabase, IActivityReportDatabase activityReportDatabase, ITimelineService timelineService,
        IUserDatabase userDatabase, TranslationCache translationCache, ITimelineViewPropertiesReader timelineViewPropertiesReader,
        ProductivityAssignmentsReader productivityAssignmentsReader)
    {
        _analyticsService = analyticsService;
        _appSettings = appSettings;
        _screenshotsDatabase = screenshotsDatabase;
        _activityReportDatabase = activityReportDatabase;
        _timelineService = timelineService;
        _userDatabase = userDatabase;
        _timelineViewPropertiesReader = timelineViewPropertiesReader;
        _productivityAssignmentsReader = productivityAssignmentsReader;
        _timelinesHandlerHelper = timelinesHandlerHelper;

        // Async constructors are not supported, so we need to wait for the translation to be loaded.
        Init(translationCache).Wait();
    }

    /// <summary>
    /// ConfigureAwait(false) lets the continuation resume without the context that the constructor
    /// is blocking on with Wait.
    /// </summary>
    private async Task Init(TranslationCache cache)
    {
        _translation = await cache.GetTranslationAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps a website timeline only if the analytics service lists its key for the team or users,
    /// and its environment id is non-null and present in the environment map. A timeline whose
    /// environment is missing from the map is dropped here, so later lookups by environment id find
    /// it.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesAsync(GetTimelinesResult timelinesResult, int? teamId, string[] userIds, Dictionary<string, TimelineEnvironment> environmentByEnvironmentId, CancellationToken cancellationToken)
    {
        var appliedTimelines = (await _analyticsService.GetTimelinesAsync(teamId: teamId, userIds: userIds, cancellationToken: cancellationToken)
            .ConfigureAwait(false))
            .Select(a => a.TimelineKey)
            .ToHashSet();

        var timelines = timelinesResult.Timelines.Where(a => appliedTimelines.Contains(a.TimelineKey) && a.EnvironmentId != null && environmentByEnvironmentId.ContainsKey(a.EnvironmentId)).ToArray();
        return timelines;
    }

    /// <summary>
    /// Returns true as soon as any visible environment of this user holds a timeline key not in
    /// existingTimelineKeys, virtual productivity and category keys included. Hidden environments
    /// and null keys are ignored. An empty existing list therefore yields true whenever at least
    /// one visible timeline exists.
    /// </summary>
    public async Task<bool> CheckForNewTimelines(string[] existingTimelineKeys, int userId, bool asAnotherUser, CancellationToken cancellationToken)
    {
        var userDetailsViewModels = await GetUserEnvironmentsAsync(null, null, [userId.ToString()], true, asAnotherUser, cancellationToken).ConfigureAwait(false);
        return userDetailsViewModels.SelectMany(a => a.Environments.Where(e => e.IsVisible).SelectMany(f => f.Timelines.Where(c => c.TimelineKey != null).Select(d => d.TimelineKey))).Any(
            a => !existingTimelineKeys.Contains(a));
    }

    /// <summary>
    /// ServerTimelineExists is true when some environment was typed "Server", which happens only
    /// for timelines whose environment id equals the server environment id from the settings
    /// snapshot.
    /// </summary>
    public async
        Task<PersonalTimelinesResult>
        GetPersonalTimelineResultAsync(string userId, bool asAnotherUser, DayStartShift dayStartShift, CancellationToken cancellationToken)
    {
        var timelinesResult = await GetUserEnvironmentsAsync(null, null, [userId], true, asAnotherUser, cancellationToken).ConfigureAwait(false);
        return new PersonalTimelinesResult
        {
            Users = timelinesResult,
            ShiftDayStart = dayStartShift,
            ServerTimelineExists = timelinesResult.SelectMany(a => a.Environments).Any(a => a.EnvironmentType == "Server")
        };
    }

    /// <summary>
    /// Get user/timeline/environment dialog items
    /// </summary>
    /// <param name="timelineSchemas">Which timeline schemas should be returned or if it's null or empty than all</param>
    /// <param name="userIds">Returned users/as</param>
    /// <param name="userDefinedOrder">Should the returned array be user defined sorter</param>
    /// <param name="asAnotherUser">Are we returning data for another user data under current users privileges</param>
    /// <param name="cancellationToken">Token for cancellation</param>
    /// <param name="teamId">Which timelines by team should be returned</param>
    public async Task<UserDetailsViewModel[]> GetUserEnvironmentsAsync(string[]? timelineSchemas, int? teamId, string[] userIds, bool userDefinedOrder,
        bool asAnotherUser, CancellationToken cancellationToken)
    {
        // One snapshot serves the whole call, so saved order, visibility and the server
        // environment id all come from the same settings state.
        var snapshot = _appSettings.GetSnapshot();

        var timelinesResult = await _timelinesHandlerHelper.GetTimelinesForWebsiteAsync(null, false, null, null, cancellationToken).ConfigureAwait(false);
        // ToDictionary requires unique environment ids; a duplicate id throws here.
        var environmentByEnvironmentId = timelinesResult.TimelineEnvironments.ToDictionary(a => a.Environment.EnvironmentId);

        var timelines = await GetTimelinesAsync(timelinesResult, teamId, userIds, environmentByEnvironmentId, cancellationToken).ConfigureAwait(false);
        // Only the set of environment ids that have screenshots is needed, to set HasScreenshots
        // per environment later.
        var environmentIdsWithScreenshots = (await _screenshotsDatabase.GetAllAsync(cancellationToken))
            .Select(a => a.EnvironmentId).ToHashSet();
        // Null when no user-defined order is requested or none is saved; the grouping below then
        // treats every environment as visible and unordered.
        var environmentSettingsById = GetEnvironmentSettingsById(userIds, userDefinedOrder, asAnotherUser, snapshot);

        var serverEnvironmentId = snapshot.GetEnvironmentEnvironmentId();

        // A null or empty schema filter keeps every schema. A timeline counts as external when it
        // has a Source or uses the auto-tags schema. Its type is "Server" only when its
        // environment is the server environment, otherwise "Device". The query stays lazy until
        // the final ToArray.
        var viewTimelines = timelines
            .Where(a => timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains(a.Schema.Type.Name))
            .Select(a => new ViewTimeline(a.TimelineKey, a.OwnerId, a.IsTimelinePrivate(), a.Source != null || a.Schema.Type.Name == "CyveTor/AutoTags",
                a.EnvironmentId == serverEnvironmentId ? "Server" : "Device",
                new TimelineViewPropertiesKey(a.EnvironmentId, a.Schema.Type.Name), a.Name));

        var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);

        // Virtual productivity timelines are added only when the schema filter allows them and
        // productivity assignments are defined; categories follow the same rule on the next flag.
        var addProductivity = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Productivity")) &&
                              productivityAssignments.IsProductivityDefined;
        var addCategories = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Categories")) &&
                            productivityAssignments.IsCategoriesDefined;

        if (addProductivity || addCategories)
        {
            // Return constructed virtual timelines
            var timelineOwnerIds = timelines
                .Where(a => a.Schema.Type.Name is "CyveTor/Applications" or "CyveTor/Documents")
                .Select(a => a.OwnerId)
                .Distinct()
                .ToArray();

            // Yields one virtual timeline per distinct owner of an application or document
            // timeline, so an owner with neither gets none. They are public and external, and the
            // display name goes in the environment-type slot. A null environment id in the
            // properties key leaves them with no real environment, so they form their own group.
            IEnumerable<ViewTimeline> CreateVirtualTimelines(string timelineType)
            {
                var name = timelineType == "CyveTor/Productivity" ? "Productivity" : "Categories";

                foreach (var ownerId in timelineOwnerIds)
                {
                    yield return new ViewTimeline(
                        ProductivityAndCategoriesTimelineKeyFormatter.Format(timelineType, ownerId),
                        ownerId,
                        false,
                        true,
                        name,
                        new TimelineViewPropertiesKey(null, timelineType),
                        null);
                }
            }

            // Concat keeps the sequence lazy; productivity timelines come before category ones,
            // then per-environment timeline display order decides the final order.
            if (addProductivity)
                viewTimelines = viewTimelines.Concat(CreateVirtualTimelines("CyveTor/Productivity"));

            if (addCategories)
                viewTimelines = viewTimelines.Concat(CreateVirtualTimelines("CyveTor/Categories"));
        }

        // Each timeline gets its view properties and, for real environments, its environment
        // entry. Timelines group by owner, then by an anonymous key. Anonymous-type equality
        // compares every member, so timelines share an environment only when environment, type,
        // saved settings, name, display order and editor properties all match. Saved settings are
        // looked up by editor environment id, else the timeline's environment id. Environments
        // sort by display order, then saved position, then name, with null values sorting last
        // through int.MaxValue. Users sort by display name.
        return viewTimelines
            .Select(a => new
            {
                ViewTimeline = a,
                EnvironmentProperties = _timelineViewPropertiesReader.GetEnvironmentViewProperties(a.PropertiesKey),
                TimelineProperties = _timelineViewPropertiesReader.GetTimelineViewProperties(a.PropertiesKey),
                Environment = a.PropertiesKey.EnvironmentId == null
                    ? null
                    : environmentByEnvironmentId.GetValueOrDefault(a.PropertiesKey.EnvironmentId),
            })
            .GroupBy(a => a.ViewTimeline.OwnerId)
            .Select(a => new UserDetailsViewModel
            {
                DisplayName = timelinesResult.Users[a.Key].DisplayName,
                Environments = a
                    .GroupBy(e => new
                    {
                        e.Environment,
                        e.ViewTimeline.EnvironmentType,
                        EnvironmentSettings = e.ViewTimeline.PropertiesKey.EnvironmentId == null &&
                                              e.EnvironmentProperties.EditorProperties?.EditorEnvironmentId == null
                            ? null
                            : environmentSettingsById?.GetValueOrDefault(
                                e.EnvironmentProperties.EditorProperties?.EditorEnvironmentId ??
                                e.ViewTimeline.PropertiesKey.EnvironmentId!),
                        EnvironmentName = (e.EnvironmentProperties.NameTranslationKey == null &&
                              e.ViewTimeline.PropertiesKey.EnvironmentId != null)
                            ? e.Environment?.DeviceDisplayName
                            : _translation.Mapper.GetValueOrDefault(e.EnvironmentProperties.NameTranslationKey),
                        e.EnvironmentProperties.DisplayOrder,
                        e.EnvironmentProperties.EditorProperties
                    })
                    .OrderBy(a => a.Key.DisplayOrder ?? int.MaxValue)
                    .ThenBy(a => a.Key.EnvironmentSettings?.Order ?? int.MaxValue)
                    .ThenBy(a => a.Key.EnvironmentName)
                    .Select(e => new EnvironmentDetailsViewModel
                    {
                        EnvironmentId = e.Key.Environment?.Environment.EnvironmentId,
                        EditorProperties = EnvironmentEditorPropertiesModel.Create(e.Key.Environment?.Environment.EnvironmentId, e.Key.EditorProperties),
                        DeviceName = e.Key.EnvironmentName,
                        OperatingSystemName = e.Key.Environment?.Environment.OperatingSystemName,
                        EnvironmentType = e.Key.EnvironmentType,
                        IsVisible = e.Key.EnvironmentSettings?.Visibility == null || e.Key.EnvironmentSettings?.Visibility == EnvironmentDisplay.EnvironmentVisibility.Visible,
                        HasScreenshots = e.Key.Environment?.Environment.EnvironmentId != null &&
                                         environmentIdsWithScreenshots.Contains(e.Key.Environment?.Environment.EnvironmentId),
                        Timelines = e.OrderBy(c => c.TimelineProperties.DisplayOrder).Select(d => new TimelineDetailsViewModel(d.ViewTimeline.TimelineKey, d.ViewTimeline.PropertiesKey.TimelineType,
                                GetTimelineDisplayName(d.ViewTimeline.TimelineName, d.ViewTimeline.PropertiesKey.TimelineType), d.ViewTimeline.IsPrivate, d.ViewTimeline.IsExternalSource)).ToArray()
                    }).ToArray()
            }).OrderBy(a => a.DisplayName).ToArray();

    }

    /// <summary>
    /// The saved list index becomes the order, so a saved list [A, B] gives A order 0 and B order
    /// 1. For another user, that user's saved list replaces the own list. It is found by parsing
    /// the only user id; Single throws unless exactly one id is given. Without a saved list the
    /// result is null.
    /// </summary>
    private static Dictionary<string, EnvironmentSettings>? GetEnvironmentSettingsById(string[] userIds, bool userDefinedOrder, bool asAnotherUser,
        IGlobalAppSettingsSnapshot snapshot)
    {
        if (userDefinedOrder)
        {
            var environments = snapshot.GetEnvironmentDisplay()?.Environments;

            if (asAnotherUser)
                environments = snapshot.GetEnvironmentDisplay()?.OtherUsers?.SingleOrDefault(f =>
                    f.UserId == userIds.Single().AsInt32())?.SaveDeviceOrderViewModel;

            if (environments != null)
            {
                return environments.Select((a, i) => (a, i))
                    .ToDictionary(x => x.a.EnvironmentId, y => new EnvironmentSettings(y.i, y.a.Visibility));
            }
        }

        return null;
    }

    /// <summary>
    /// An empty input is returned unchanged. Otherwise every timeline key in the tree is collected
    /// and checked against archived owners' activity for the date.
    /// </summary>
    public async Task<UserDetailsViewModel[]> FilterOutArchivedUsersWithNoDataAsync(UserDetailsViewModel[] userViewModels, DateOnly date, CancellationToken cancellationToken = default)
    {
        if (!userViewModels.Any())
            return userViewModels;

        var timelineKeys = userViewModels.SelectMany(a => a.Environments)
            .SelectMany(a => a.Timelines)
            .Select(a => a.TimelineKey)
            .ToHashSet();

        var archivedTimelineKeysWithNoData =
            await GetArchivedTimelinesWithNoDataAsync(timelineKeys, date, cancellationToken)
                .Select(a => a.TimelineKey)
                .ToHashSetAsync(cancellationToken)
                .ConfigureAwait(false);

        return FilterOutArchivedUsersWithNoData(userViewModels, archivedTimelineKeysWithNoData);
    }

    /// <summary>
    /// Yields timelines owned by archived users, among the given keys, whose activity range does
    /// not cover the date. Each early exit yields nothing, which means no filtering.
    /// </summary>
    private async IAsyncEnumerable<Timeline> GetArchivedTimelinesWithNoDataAsync(IReadOnlySet<string> timelineKeys, DateOnly date, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        if (!timelineKeys.Any())
            yield break;

        // Day-start shift moves day boundaries, so activity dates are compared as shifted days
        // rather than calendar days.
        var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();
        var archivedUserByUserId = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
            .Where(a => a.ActiveStatus == UserActiveStatus.Archived)
            .ToDictionary(a => a.UserId);

        if (!archivedUserByUserId.Any())
            yield break;

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
        // Activity summaries are keyed by publish key, so the timelines are indexed the same way;
        // a duplicate publish key throws.
        var archivedUsersTimelineByPublishKey = timelines
            .Where(a => archivedUserByUserId.ContainsKey(a.OwnerId) && timelineKeys.Contains(a.TimelineKey))
            .ToDictionary(a => a.PublishKey);

        if (!archivedUsersTimelineByPublishKey.Any())
            yield break;

        // A timeline is treated as having no data when the date is before the shifted start date
        // of its first activity or after the shifted end date of its last. For example, first
        // activity on the 10th and date the 8th means no data. Timelines without a summary row are
        // never yielded, so they stay in the tree.
        var timelinesWithoutData = _activityReportDatabase.GetTimelineActivitySummaries(archivedUsersTimelineByPublishKey.Keys.ToArray(), cancellationToken)
            .Where(a => date < a.FirstActivityStartTime.ShiftedStartDate(dayStartShift) || date > a.LastActivityEndTime.ShiftedEndDate(dayStartShift))
            .Select(a => archivedUsersTimelineByPublishKey[a.TimelinePublishKey])
            .ConfigureAwait(false);

        await foreach (var timeline in timelinesWithoutData)
        {
            yield return timeline;
        }
    }

    /// <summary>
    /// Works in place: it reassigns Timelines and Environments on the passed view models. It first
    /// drops matching timelines, then environments left empty, then users left with no
    /// environments. A new outer array is made only when a user is removed.
    /// </summary>
    private UserDetailsViewModel[] FilterOutArchivedUsersWithNoData(UserDetailsViewModel[] userViewModels, IReadOnlySet<string> archivedTimelineKeysWithNoData)
    {
        if (!archivedTimelineKeysWithNoData.Any())
            return userViewModels;

        // Allocated only on first need, so the common case with nothing to remove allocates no
        // sets.
        HashSet<UserDetailsViewModel>? usersToRemove = null;
        foreach (var userViewModel in userViewModels)
        {
            HashSet<EnvironmentDetailsViewModel>? environmentsToRemove = null;
            foreach (var environment in userViewModel.Environments)
            {
                if (environment.Timelines.Any(d => archivedTimelineKeysWithNoData.Contains(d.TimelineKey)))
                {
                    environment.Timelines = environment.Timelines
                        .Where(i => !archivedTimelineKeysWithNoData.Contains(i.TimelineKey)).ToArray();

                    if (!environment.Timelines.Any())
                        (environmentsToRemove ??= []).Add(environment);
                }
            }

            if (environmentsToRemove != null)
            {
                userViewModel.Environments = userViewModel.Environments
                    .Where(s => !environmentsToRemove.Contains(s)).ToArray();

                if (!userViewModel.Environments.Any())
                    (usersToRemove ??= []).Add(userViewModel);
            }
        }

        if (usersToRemove != null)
            userViewModels = userViewModels.Where(x => !usersToRemove.Contains(x)).ToArray();
        return userViewModels;
    }

    /// <summary>
    /// Uses the change-log display name of the schema when one exists, otherwise the raw schema
    /// type name.
    /// </summary>
    public static string? GetTimelineTypeName(Timeline timeline) => ChangeLogSchemas.GetDisplayName(timeline.Schema.Type.Name) ?? timeline.Schema.Type.Name;

    /// <summary>
    /// A custom name is kept unless it is itself a known change-log schema name. A null name, as
    /// virtual timelines have, or a schema-like name falls back to the translation for the type,
    /// which may be null.
    /// </summary>
    private string? GetTimelineDisplayName(string? name, string type)
    {
        if (name != null && ChangeLogSchemas.GetDisplayName(name) == null)
            return name;

        return _translation.Mapper.GetValueOrDefault(type);
    }

    /// <summary>
    /// Device display name comes from the timeline's environment when it has one; the server suffix
    /// is added by the overload below.
    /// </summary>
    public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
    {
        return GetDeviceName(timeline, deviceInfo, () => timeline.GetDeviceDisplayName(timeline.EnvironmentId == null ? null : getTimelineEnvironment(timeline.EnvironmentId)));
    }

    /// <summary>
    /// Same server-suffix logic, but with the environment's system name, which is null when the
    /// timeline has no environment id.
    /// </summary>
    public string? GetDeviceSystemName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
    {
        return GetDeviceName(timeline, deviceInfo, () => timeline.EnvironmentId == null ? null : getTimelineEnvironment(timeline.EnvironmentId).Environment.DeviceSystemName);
    }

    public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string?> getDeviceName)
    {
        return GetDeviceName(timeline.EnvironmentId, deviceInfo.EnvironmentId, getDeviceName);
    }

    /// <summary>
    /// When the timeline's environment is the device's own environment, the translated server label
    /// is appended in parentheses, giving for example "Name (label)". Otherwise the name is
    /// returned as given.
    /// </summary>
    public string GetDeviceName(string? timelineEnvironmentId, string deviceEnvironmentId, Func<string?> getDeviceName)
    {
        return timelineEnvironmentId == deviceEnvironmentId
            ? $"{getDeviceName()} ({_translation.Mapper.GetValueOrDefault("administration.deployment.server")})"
            : getDeviceName()!;
    }

    /// <summary>
    /// All group keys are passed together, so the display name is derived from the combined key set
    /// rather than a single group.
    /// </summary>
    public static string? GetTagName(IEnumerable<ReportGroup> groups)
    {
        var billableTagKey = groups.Select(a => a.Key).ToArray();
        return TagUtil.GetDisplayName(billableTagKey);
    }

    /// <summary>
    /// True when any group key equals the billable tag label.
    /// </summary>
    public static bool IsTagBillable(IEnumerable<ReportGroup> groups)
    {
        return groups.Any(a => a.Key.Equals(TagLabels.Billable));
    }

    /// <summary>
    /// Intermediate row for one real or virtual timeline before grouping; PropertiesKey carries the
    /// environment id, which is null for virtual timelines, and the schema type used for view
    /// properties.
    /// </summary>
    private record ViewTimeline(
        string TimelineKey,
        int OwnerId,
        bool IsPrivate,
        bool IsExternalSource,
        string EnvironmentType,
        TimelineViewPropertiesKey PropertiesKey,
        string? TimelineName);
    /// <summary>
    /// Order is the index in the saved device list; Visibility is compared against the Visible
    /// value to set IsVisible.
    /// </summary>
    private record EnvironmentSettings(int Order, string Visibility);
}
