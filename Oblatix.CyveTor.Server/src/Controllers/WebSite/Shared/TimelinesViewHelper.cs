/*
 * Builds per-user lists of timelines grouped by environment for the website's timeline pages, and
 * removes archived users' timelines that have no activity on a given day. GetUserEnvironmentsAsync
 * does the main work. It takes every website timeline, keeps those the analytics service reports
 * for the given team or users, adds synthetic productivity and category timelines, then groups
 * them by owner and by environment and sorts them. CheckForNewTimelines and
 * GetPersonalTimelineResultAsync call it for one user. FilterOutArchivedUsersWithNoDataAsync then
 * trims its output in place. The translation loaded during construction is shared by every naming
 * helper.
 */
using Oblatix.CyveTor.Server.Controllers.Api;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Tags;
using Oblatix.CyveTor.Shared.Tags.Labels;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Users;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared
{
    /// <summary>
    /// Depends on a translation fetched while the instance is built; all display names below are
    /// looked up through its Mapper.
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
        /// Assigned once by Init during construction and only read afterwards.
        /// </summary>
        private Translation _translation;

        public TimelinesViewHelper(
            TimelinesHandlerHelper timelinesHandlerHelper,
            AnalyticsService analyticsService,
            GlobalAppSettings appSettings,
            ScreenshotsDatabase screenshotsDatabase,
            IActivityReportDatabase activityReportDatabase,
            ITimelineService timelineService,
            IUserDatabase userDatabase,
            TranslationCache translationCache,
            ITimelineViewPropertiesReader timelineViewPropertiesReader,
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
            // Blocks until the translation has been fetched, so _translation is assigned before
            // any public member can read it.
            Init(translationCache).Wait();
        }

        private async Task Init(TranslationCache cache)
        {
            // Reads the current translation from the cache once; later changes in the cache are
            // not seen by this instance.
            var translation = await cache.GetTranslationAsync().ConfigureAwait(false);
            _translation = translation;
        }

        /// <summary>
        /// Intersects the full timeline list with the keys that analytics reports for the team and
        /// users. Timelines with no environment id, or whose environment is not in the lookup, are
        /// dropped. Example: the result holds A, B and C, analytics returns A and C, and C has a
        /// null EnvironmentId, so only A is returned.
        /// </summary>
        private async Task<Timeline[]> GetTimelinesAsync(
            GetTimelinesResult timelinesResult,
            int? teamId,
            string[] userIds,
            Dictionary<string, TimelineEnvironment> environmentByEnvironmentId,
            CancellationToken cancellationToken)
        {
            // An empty groupTypes array is passed, so only the team and user filters narrow what
            // analytics returns.
            var timelinesWithData = await _analyticsService.GetTimelinesAsync(groupTypes: [], teamId: teamId, teamMembersValues: userIds, cancellationToken: cancellationToken).ConfigureAwait(false);
            var timelineKeys = timelinesWithData.Select(t => t.TimelineKey).ToHashSet();
            var timelines = timelinesResult.Timelines
                .Where(t => timelineKeys.Contains(t.TimelineKey) && t.EnvironmentId != null && environmentByEnvironmentId.ContainsKey(t.EnvironmentId));
            var timelinesArray = timelines.ToArray();
            return timelinesArray;
        }

        /// <summary>
        /// Returns true when any visible environment of the user holds a non-null timeline key that
        /// is not in existingTimelineKeys. Passing userDefinedOrder as true applies the saved
        /// visibility settings, so timelines in hidden environments never count as new. Example:
        /// existing [A], with visible timelines A and B, gives true.
        /// </summary>
        public async Task<bool> CheckForNewTimelines(string[] existingTimelineKeys, int userId, bool asAnotherUser, CancellationToken cancellationToken)
        {
            var userViewModels = await GetUserEnvironmentsAsync(null, null, [userId.ToString()], true, asAnotherUser, cancellationToken).ConfigureAwait(false);
            var timelineKeys = userViewModels
                .SelectMany(u => u.Environments.Where(e => e.IsVisible).SelectMany(e => e.Timelines.Where(t => t.TimelineKey != null).Select(t => t.TimelineKey)));
            var timelineKeyFound = timelineKeys.Any(tk => !existingTimelineKeys.Contains(tk));
            return timelineKeyFound;
        }

        public async Task<PersonalTimelinesResult> GetPersonalTimelineResultAsync(string userId, bool asAnotherUser, DayStartShift dayStartShift, CancellationToken cancellationToken)
        {
            var userViewModels = await GetUserEnvironmentsAsync(null, null, [userId], true, asAnotherUser, cancellationToken).ConfigureAwait(false);
            // The flag is set when any environment of the returned users is a "Server"
            // environment. GetUserEnvironmentsAsync marks an environment that way when its id
            // equals the server environment id in the app settings.
            var anyServerTimelineExists = userViewModels
                .SelectMany(u => u.Environments)
                .Any(e => e.EnvironmentType == "Server");
            return new PersonalTimelinesResult
            {
                Users = userViewModels,
                ShiftDayStart = dayStartShift,
                ServerTimelineExists = anyServerTimelineExists
            };
        }

        /// <summary>
        /// A null or empty timelineSchemas includes every schema type; otherwise only timelines
        /// whose schema type name is listed are kept. The method returns one entry per timeline
        /// owner, each with its environments grouped and sorted, and the users ordered by display
        /// name.
        /// </summary>
        public async Task<UserDetailsViewModel[]> GetUserEnvironmentsAsync(string[] timelineSchemas, int? teamId, string[] userIds, bool userDefinedOrder, bool asAnotherUser, CancellationToken cancellationToken)
        {
            // A single settings snapshot supplies both the server environment id and the saved
            // environment display settings, so both are read from the same state.
            var snapshot = _appSettings.GetSnapshot();

            var getTimelinesResult = await _timelinesHandlerHelper.GetTimelinesForWebsiteAsync(null, false, null, null, cancellationToken).ConfigureAwait(false);
            var timelinesResult = getTimelinesResult;
            // ToDictionary throws if two timeline environments share an EnvironmentId.
            var environmentByEnvironmentId = timelinesResult.TimelineEnvironments.ToDictionary(x => x.Environment.EnvironmentId);
            var timelinesWithoutPersonalFilter = await GetTimelinesAsync(timelinesResult, teamId, userIds, environmentByEnvironmentId, cancellationToken).ConfigureAwait(false);

            var screenshotDocuments = await _screenshotsDatabase.GetAllAsync(cancellationToken);
            // Only the environment ids of the screenshot documents are kept; they decide
            // HasScreenshots for each environment below.
            var environmentIdsWithScreenshots = screenshotDocuments.Select(s => s.EnvironmentId).ToHashSet();

            // This is null unless userDefinedOrder is set. With null, every environment counts as
            // visible and is sorted only by DisplayOrder and name.
            var environmentSettingsById = GetEnvironmentSettingsById(userIds, userDefinedOrder, asAnotherUser, snapshot);

            var serverEnvironmentId = snapshot.GetEnvironmentEnvironmentId();
            // A timeline counts as an external source when it has a Source or uses the auto-tags
            // schema. It is typed "Server" only when its environment is the server's own
            // environment. The query is lazy and runs when the result is built at the end.
            var viewTimelines = timelinesWithoutPersonalFilter
                .Where(t => timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains(t.Schema.Type.Name))
                .Select(t => new ViewTimeline(
                    t.TimelineKey,
                    t.OwnerId,
                    t.IsTimelinePrivate(),
                    t.Source != null || t.Schema.Type.Name == "CyveTor/AutoTags",
                    EnvironmentType:
                    t.EnvironmentId == serverEnvironmentId
                        ? "Server"
                        : "Device",
                    new TimelineViewPropertiesKey(t.EnvironmentId, t.Schema.Type.Name),
                    t.Name));

            var productivityAssignments = await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
            // Each synthetic type is added only if the schema filter allows it and the
            // productivity assignments define it.
            var isProductivityDefined = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Productivity")) && productivityAssignments.IsProductivityDefined;
            var isCategoriesDefined = (timelineSchemas.IsNullOrEmpty() || timelineSchemas.Contains("CyveTor/Categories")) && productivityAssignments.IsCategoriesDefined;

            if (isProductivityDefined || isCategoriesDefined)
            {
                // Only owners of application or document timelines get synthetic timelines.
                // Distinct gives each owner exactly one timeline per synthetic type.
                var timelineOwnerIds = timelinesWithoutPersonalFilter
                    .Where(t => t.Schema.Type.Name is "CyveTor/Applications" or "CyveTor/Documents")
                    .Select(t => t.OwnerId)
                    .Distinct()
                    .ToArray();

                if (isProductivityDefined)
                    viewTimelines = viewTimelines
                        .Concat(GetProductivityAndCategoryTimelines("CyveTor/Productivity"));

                if (isCategoriesDefined)
                    viewTimelines = viewTimelines
                        .Concat(GetProductivityAndCategoryTimelines("CyveTor/Categories"));

                // The properties key has no environment id, so these timelines get no Environment
                // and no environment settings. The title "Productivity" or "Categories" fills the
                // EnvironmentType position of the record, and the null name means the display name
                // comes from translating the type.
                IEnumerable<ViewTimeline> GetProductivityAndCategoryTimelines(string timelineType)
                {
                    var timelineTypeTitle = timelineType == "CyveTor/Productivity" ? "Productivity" : "Categories";
                    return timelineOwnerIds.Select(userId => new ViewTimeline(
                        ProductivityAndCategoriesTimelineKeyFormatter.Format(timelineType, userId),
                        userId,
                        IsPrivate: false,
                        IsExternalSource: true,
                        timelineTypeTitle,
                        new TimelineViewPropertiesKey(null, timelineType),
                        null));
                }
            }

            // Each timeline gets environment and timeline view properties keyed by environment id
            // and schema type. Timelines are grouped first by owner, then by an anonymous key
            // compared by value, so timelines that share environment, type, settings, name,
            // display order and editor properties are merged. An editor environment id takes
            // precedence over the timeline's own id when looking up settings. Environments sort by
            // DisplayOrder with null last, then by saved order, then by name. Example: env A with
            // no DisplayOrder and saved order 0 comes after env B with DisplayOrder 1.
            var viewModel = viewTimelines
                .Select(t => new
                {
                    t.TimelineKey,
                    t.OwnerId,
                    t.IsPrivate,
                    t.IsExternalSource,
                    t.EnvironmentType,
                    t.PropertiesKey,
                    EnvironmentProperties = _timelineViewPropertiesReader.GetEnvironmentViewProperties(t.PropertiesKey),
                    TimelineProperties = _timelineViewPropertiesReader.GetTimelineViewProperties(t.PropertiesKey),
                    Environment = t.PropertiesKey.EnvironmentId == null ? null : environmentByEnvironmentId.GetValueOrDefault(t.PropertiesKey.EnvironmentId),
                    t.TimelineName
                })
                .GroupBy(t => t.OwnerId)
                .Select(usr => new UserDetailsViewModel
                {
                    DisplayName = timelinesResult.Users[usr.Key].DisplayName,
                    Environments =
                        usr.Select(t => new
                            {
                                t.EnvironmentProperties,
                                t.TimelineProperties,
                                t.Environment,
                                t.TimelineKey,
                                t.TimelineName,
                                t.IsPrivate,
                                t.IsExternalSource,
                                t.EnvironmentType,
                                t.PropertiesKey,
                                EnvironmentSettings =
                                    environmentSettingsById != null && (t.PropertiesKey.EnvironmentId != null || t.EnvironmentProperties.EditorProperties?.EditorEnvironmentId != null)
                                        ? environmentSettingsById.GetValueOrDefault(t.EnvironmentProperties.EditorProperties?.EditorEnvironmentId ?? t.PropertiesKey.EnvironmentId)
                                        : null,
                            })
                            .GroupBy(t => new
                            {
                                t.Environment,
                                t.EnvironmentType,
                                t.EnvironmentSettings,
                                EnvironmentName = t.EnvironmentProperties.NameTranslationKey == null && t.PropertiesKey.EnvironmentId != null
                                    ? t.Environment?.DeviceDisplayName
                                    : _translation.Mapper.GetValueOrDefault(t.EnvironmentProperties.NameTranslationKey),
                                t.EnvironmentProperties.DisplayOrder,
                                t.EnvironmentProperties.EditorProperties
                            })
                            .OrderBy(env => env.Key.DisplayOrder.GetValueOrDefault(int.MaxValue))
                            .ThenBy(env => env.Key.EnvironmentSettings?.Order ?? int.MaxValue)
                            .ThenBy(env => env.Key.EnvironmentName)
                            .Select(env => new EnvironmentDetailsViewModel
                            {
                                EnvironmentId = env.Key.Environment?.Environment.EnvironmentId,
                                EditorProperties = EnvironmentEditorPropertiesModel.Create(env.Key.Environment?.Environment.EnvironmentId, env.Key.EditorProperties),
                                DeviceName = env.Key.EnvironmentName,
                                OperatingSystemName = env.Key.Environment?.Environment.OperatingSystemName,
                                EnvironmentType = env.Key.EnvironmentType,
                                IsVisible =
                                    env.Key.EnvironmentSettings?.Visibility == null ||
                                    env.Key.EnvironmentSettings?.Visibility == EnvironmentDisplay.EnvironmentVisibility.Visible,
                                HasScreenshots = env.Key.Environment?.Environment.EnvironmentId != null && environmentIdsWithScreenshots.Contains(env.Key.Environment?.Environment.EnvironmentId),
                                Timelines =
                                    env.OrderBy(tim => tim.TimelineProperties.DisplayOrder)
                                        .Select(tim =>
                                        {
                                            // The timeline's own name is used unless it is null or
                                            // is recognised as a schema display name; otherwise
                                            // the translated type name is shown.
                                            return new TimelineDetailsViewModel(tim.TimelineKey, tim.PropertiesKey.TimelineType, GetTimelineDisplayName(tim.TimelineName, tim.PropertiesKey.TimelineType), tim.IsPrivate, tim.IsExternalSource, null, null, null);
                                        })
                                        .ToArray()
                            })
                            .ToArray()
                })
                .OrderBy(u => u.DisplayName);
            // An environment is visible when it has no settings or its saved visibility equals
            // Visible. Nothing above is evaluated until this call, including the view-property
            // reads.
            return viewModel.ToArray();
        }

        /// <summary>
        /// The position of each entry in the saved list becomes its Order, so the first saved
        /// environment gets 0. For another user, userIds must hold exactly one id, because Single
        /// throws otherwise. The method returns null when no display settings are stored, and
        /// ToDictionary throws on a repeated environment id.
        /// </summary>
        private static Dictionary<string, EnvironmentSettings> GetEnvironmentSettingsById(string[] userIds, bool userDefinedOrder, bool asAnotherUser, IGlobalAppSettingsSnapshot snapshot)
        {
            if (userDefinedOrder)
            {
                var settings = !asAnotherUser
                    ? snapshot.GetEnvironmentDisplay()?.Environments
                    : snapshot.GetEnvironmentDisplay()?.OtherUsers?.SingleOrDefault(e => e.UserId == userIds.Single().AsInt32())?.SaveDeviceOrderViewModel;

                return settings?.Select((environment, order) => (environment, order))
                    .ToDictionary(x => x.environment.EnvironmentId, x => new EnvironmentSettings(x.order, x.environment.Visibility));
            }

            return null;
        }

        public async Task<UserDetailsViewModel[]> FilterOutArchivedUsersWithNoDataAsync(UserDetailsViewModel[] userViewModels, DateOnly date, CancellationToken cancellationToken = default)
        {
            // An empty input is returned as it is, without any database calls.
            if (!userViewModels.Any())
                return userViewModels;

            var existingTimelineKeys = userViewModels.SelectMany(u => u.Environments).SelectMany(e => e.Timelines).Select(t => t.TimelineKey).ToHashSet();
            // Gathers every timeline key shown, then collects the keys of archived users'
            // timelines that lie outside the date.
            var archivedTimelineKeysWithNoData = await GetArchivedTimelinesWithNoDataAsync(existingTimelineKeys, date, cancellationToken).Select(t => t.TimelineKey).ToHashSetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
            var result = FilterOutArchivedUsersWithNoData(userViewModels, archivedTimelineKeysWithNoData);
            return result;
        }

        /// <summary>
        /// Yields timelines that belong to archived users, are among timelineKeys, and whose
        /// recorded activity lies wholly outside the date. Each exit returns early when nothing is
        /// left to check. A timeline with no activity summary is never yielded, because only
        /// summaries are enumerated.
        /// </summary>
        private async IAsyncEnumerable<Timeline> GetArchivedTimelinesWithNoDataAsync(IReadOnlySet<string> timelineKeys, DateOnly date, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            if (!timelineKeys.Any())
                yield break;

            // The day-start shift maps activity times to report days, so a day boundary matches
            // the one the reports use.
            var dayStartShift = _appSettings.GetSnapshot().GetDayStartShift();
            var archivedUserByUserId = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
                .Where(u => u.ActiveStatus == ServerUserStatus.Archived)
                .ToDictionary(u => u.UserId);

            if (!archivedUserByUserId.Any())
                yield break;

            var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            // Keyed by publish key because activity summaries refer to timelines by publish key; a
            // repeated publish key makes ToDictionary throw.
            var archivedUsersTimelineByPublishKey = timelines
                .Where(t => archivedUserByUserId.ContainsKey(t.OwnerId) && timelineKeys.Contains(t.TimelineKey))
                .ToDictionary(t => t.PublishKey);

            if (!archivedUsersTimelineByPublishKey.Any())
                yield break;

            // Example: first activity falls on day 3 and last on day 10 of a month; a date of day
            // 12 is after the end, so the timeline is yielded, while day 5 keeps it. The indexer
            // assumes every summary returned belongs to a requested publish key.
            var archivedTimelineActivitySummaries =
                _activityReportDatabase
                    .GetTimelineActivitySummaries(archivedUsersTimelineByPublishKey.Keys.ToArray(), cancellationToken)
                    .Where(t => date < t.FirstActivityStartTime.ShiftedStartDate(dayStartShift) || date > t.LastActivityEndTime.ShiftedEndDate(dayStartShift))
                    .Select(t => archivedUsersTimelineByPublishKey[t.TimelinePublishKey])
                    .ConfigureAwait(false);

            await foreach (var t in archivedTimelineActivitySummaries)
            {
                yield return t;
            }
        }

        /// <summary>
        /// Changes the given view models in place by replacing their Timelines and Environments
        /// arrays. An environment is removed only when this pass empties it, and a user only when
        /// all of its environments were removed, so an environment that was already empty stays.
        /// </summary>
        private UserDetailsViewModel[] FilterOutArchivedUsersWithNoData(
            UserDetailsViewModel[] userViewModels,
            IReadOnlySet<string> archivedTimelineKeysWithNoData)
        {
            if (!archivedTimelineKeysWithNoData.Any())
                return userViewModels;

            // Stays null unless something must be removed, so the later null checks skip
            // rebuilding the arrays.
            HashSet<UserDetailsViewModel> usersToRemove = null;

            foreach (var userViewModel in userViewModels)
            {
                HashSet<EnvironmentDetailsViewModel> environmentsToRemove = null;

                foreach (var environment in userViewModel.Environments)
                {
                    if (environment.Timelines.Any(t => archivedTimelineKeysWithNoData.Contains(t.TimelineKey)))
                    {
                        // Example: an environment holding A and B, with A archived and without
                        // data, keeps only B and is not removed.
                        environment.Timelines = environment.Timelines.Where(t => !archivedTimelineKeysWithNoData.Contains(t.TimelineKey)).ToArray();

                        if (!environment.Timelines.Any())
                            (environmentsToRemove ??= []).Add(environment);
                    }
                }

                if (environmentsToRemove != null)
                {
                    userViewModel.Environments = userViewModel.Environments.Where(e => !environmentsToRemove.Contains(e)).ToArray();

                    if (!userViewModel.Environments.Any())
                        (usersToRemove ??= []).Add(userViewModel);
                }
            }

            if (usersToRemove != null)
                userViewModels = userViewModels.Where(u => !usersToRemove.Contains(u)).ToArray();

            return userViewModels;
        }

        public static string GetTimelineTypeName(Timeline timeline)
        {
            // Falls back to the raw schema type name when no display name is registered for it.
            return ChangeLogSchemas.GetDisplayName(timeline.Schema.Type.Name) ?? timeline.Schema.Type.Name;
        }

        private string GetTimelineDisplayName(string timelineName, string timelineTypeName)
        {
            return timelineName != null && ChangeLogSchemas.GetDisplayName(timelineName) == null
                ? timelineName
                : _translation.Mapper.GetValueOrDefault(timelineTypeName);
        }

        /// <summary>
        /// Uses the environment's device display name, or a null environment when the timeline has
        /// no environment id.
        /// </summary>
        public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
        {
            return GetDeviceName(timeline, deviceInfo, () => timeline.GetDeviceDisplayName(timeline.EnvironmentId == null ? null : getTimelineEnvironment.Invoke(timeline.EnvironmentId)));
        }

        public string GetDeviceSystemName(Timeline timeline, DeviceInfo deviceInfo, Func<string, TimelineEnvironment> getTimelineEnvironment)
        {
            // Goes through GetDeviceName, so the server label is added here as well. The lookup's
            // result is dereferenced whenever the timeline has an environment id.
            return GetDeviceName(timeline, deviceInfo, () => timeline.EnvironmentId == null ? null : getTimelineEnvironment.Invoke(timeline.EnvironmentId).Environment.DeviceSystemName);
        }

        public string GetDeviceName(Timeline timeline, DeviceInfo deviceInfo, Func<string> getDeviceName)
        {
            return GetDeviceName(timeline.EnvironmentId, deviceInfo.EnvironmentId, getDeviceName);
        }

        /// <summary>
        /// When both ids match, including when both are null, the translated server label is
        /// appended in parentheses, as in "Box (label)". The name delegate is called exactly once
        /// either way.
        /// </summary>
        public string GetDeviceName(string timelineEnvironmentId, string deviceEnvironmentId, Func<string> getDeviceName)
        {
            return timelineEnvironmentId != deviceEnvironmentId
                ? getDeviceName.Invoke()
                : getDeviceName.Invoke() + " (" + _translation.Mapper.GetValueOrDefault("administration.deployment.server") + ")";
        }

        public static string GetTagName(IEnumerable<ReportGroup> groups)
        {
            // The display name is built from the keys of all the groups together.
            return TagUtil.GetDisplayName(groups.Select(g => g.Key));
        }

        public static bool IsTagBillable(IEnumerable<ReportGroup> groups)
        {
            // Billable when any group key equals the billable label.
            return groups.Any(x => x.Key.Equals(TagLabels.Billable));
        }

        /// <summary>
        /// A flattened timeline used while building the view model. Synthetic timelines carry a
        /// null environment id in PropertiesKey.
        /// </summary>
        private record ViewTimeline(
            string TimelineKey,
            int OwnerId,
            bool IsPrivate,
            bool IsExternalSource,
            string EnvironmentType,
            TimelineViewPropertiesKey PropertiesKey,
            string TimelineName);

        /// <summary>
        /// Order is the position in the saved display list. Value equality matters because this
        /// record is part of the environment grouping key.
        /// </summary>
        private record EnvironmentSettings(
            int Order,
            string Visibility);
    }
}
