/*
 * Serves the admin UI endpoints under ui-api/myTimelines for listing the timelines the current
 * user can see, grouped by the environment (device database) they came from, and for deleting,
 * merging and renaming them. Get loads timelines, environments, users and, when enabled,
 * screenshot diagnostics into lookups keyed by id, then builds one view model per environment with
 * per-caller permission flags. The mutating actions compare the target's owner with the current
 * user and fall back to operation checks on the authorization token. Timeline deletions all go
 * through DeleteTimelineAsync, which checks write access and holds a timeline lock around the
 * delete.
 */
using System.Security;
using Oblatix.CyveTor.Server.Controllers.WebSite.Shared;
using Oblatix.CyveTor.Server.Screenshots;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Timelines;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.Screenshots.Settings;
using Oblatix.CyveTor.Shared.SystemInformation;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.Diagnostics;
using Oblatix.CyveTor.Shared.Timelines.Locking;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.MyTimelines {
    /// <summary>
    /// Every action route below is appended to this prefix, so deletion is reached at
    /// ui-api/myTimelines/deleteTimeline.
    /// </summary>
    [Route("ui-api/myTimelines")]
    public class MyTimelinesController : Controller {
        private readonly IUserDatabase _userDatabase;
        private readonly ITimelineService _timelineService;
        private readonly TimelineServiceHelper _timelineServiceHelper;
        private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
        private readonly TimelineLockService _timelineLockService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
        private readonly TimelinesViewHelper _timelinesViewHelper;
        private readonly IUserAccessor _userAccessor;
        private readonly GlobalAppSettings _appSettings;
        private readonly IMultitenancySettings _multitenancySettings;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly MyTimelinesControllerService _myTimelinesControllerService;

        public MyTimelinesController(IUserDatabase userDatabase,
            ITimelineService timelineService,
            TimelineServiceHelper timelineServiceHelper,
            TimelineEnvironmentDatabase timelineEnvironmentDatabase,
            TimelineLockService timelineLockService,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
            TimelinesViewHelper timelinesViewHelper,
            IUserAccessor userAccessor,
            GlobalAppSettings appSettings,
            IMultitenancySettings multitenancySettings,
            ServerTagTimelineService serverTagTimelineService,
            MyTimelinesControllerService myTimelinesControllerService) {
            _userDatabase = userDatabase;
            _timelineService = timelineService;
            _timelineServiceHelper = timelineServiceHelper;
            _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
            _timelineLockService = timelineLockService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
            _timelinesViewHelper = timelinesViewHelper;
            _userAccessor = userAccessor;
            _appSettings = appSettings;
            _multitenancySettings = multitenancySettings;
            _serverTagTimelineService = serverTagTimelineService;
            _myTimelinesControllerService = myTimelinesControllerService;
        }

        /// <summary>
        /// Returns one DatabaseViewModel per environment that holds at least one visible timeline,
        /// sorted by device display name.
        /// </summary>
        [HttpGet]
        [Route("")]
        [Authorize]
        public async Task<DatabaseViewModel[]> Get(CancellationToken cancellationToken) {
            var timelines = await _timelineServiceHelper.GetTimelinesVisibleToCurrentUserAsync(cancellationToken);
            // Keyed by environment id; ToDictionary throws if two environments share an id. The
            // indexer at the grouping step throws if a visible timeline names an environment
            // missing here.
            var timelineEnvironments = (await _timelineEnvironmentDatabase.GetAllAsync(cancellationToken)).ToDictionary(x => x.Environment.EnvironmentId, x => x);
            var snapshot = _appSettings.GetSnapshot();
            // The server's own environment, used to mark IsServerDatabase and passed to the
            // device-name helper.
            var deviceInfo = snapshot.GetEnvironment();
            // Indexed directly when collecting owners, so a timeline whose owner is not in this
            // dictionary makes the request fail.
            var users = (await _userDatabase.GetAllUsersAsync(cancellationToken)).ToDictionary(u => u.UserId, u => u);
            var isAuthorizedToEditTimelines = _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines);
            // Owners that already have a server tag timeline; a tag timeline is offered for
            // merging only when its owner is in this set.
            var usersWithServerTagTimeline = timelines.Where(_serverTagTimelineService.IsServerTagTimeline)
                .Select(t => t.OwnerId)
                .ToHashSet();

            // When screenshots are disabled this is an empty dictionary, so every environment gets
            // an empty diagnostics array. Otherwise entries without a DatabaseId are dropped and
            // the rest are grouped by DatabaseId, which matches the environment ids looked up
            // below. The device-name callback falls back to the environment's DeviceSystemName, or
            // "" when neither is known.
            var screenshotsDiagnostics =
                snapshot.GetScreenshotsSettings().Enabled
                    ? (await _screenshotsDiagnosticsService.GetScreenshotsDiagnosticsAsync(
                        timelines.Select(t => t.OwnerId.ToString()).ToArray(), e => _timelinesViewHelper.GetDeviceName(e, deviceInfo.EnvironmentId, () => timelineEnvironments.GetValueOrDefault(e)?.Environment.DeviceSystemName) ?? "",
                        users,
                        cancellationToken))
                    .Where(sd => sd.DatabaseId != null)
                    .GroupBy(sd => sd.DatabaseId!)
                    .ToDictionary(sd => sd.Key, sd => sd.ToArray())
                    : new Dictionary<string, ScreenshotsDiagnosticsViewModel[]>();
            // Groups by the environment object taken from the dictionary, so each environment id
            // yields one shared instance and thus exactly one group.
            return timelines.Select(t => new { Timeline = t, TimelineEnvironment = timelineEnvironments[t.EnvironmentId] })
                .GroupBy(x => x.TimelineEnvironment)
                .Select(g => {

                    // Distinct owners of this environment's timelines; the group is never empty,
                    // so owners has at least one entry.
                    var owners = g.Select(x => users[x.Timeline.OwnerId]).Distinct().ToArray();
                    // Rename and delete of the whole environment need an environment owner plus
                    // either EditTimelines or the caller being the only timeline owner. With
                    // timelines from users A and B, owners.Length is 2, so only EditTimelines can
                    // rename it. UpdatedUtcTime is taken from the newest timeline; CurrentChangeId
                    // is 0 when a timeline has no change id. CanMerge needs EditTimelines, the tag
                    // schema name, an owner with a server tag timeline, and that this timeline is
                    // not itself one.
                    return new DatabaseViewModel {
                        DatabaseId = g.Key.Environment.EnvironmentId,
                        UserDisplayNames = owners.Select(o => o.DisplayName).ToArray(),
                        Usernames = owners.Select(o => o.Username).ToArray(),
                        DeviceDisplayName = _timelinesViewHelper.GetDeviceName(g.Key.Environment.EnvironmentId, deviceInfo.EnvironmentId, () => g.Key.DeviceDisplayName),
                        NoOfTimelines = g.Count(),
                        UpdatedUtcTime = g.OrderByDescending(x => x.Timeline.LastUpdate.UpdatedUtcTime).First().Timeline.LastUpdate.UpdatedUtcTime,
                        Versions = new[] { g.Key.Environment.ApplicationVersion },
                        CanRename = g.Key.OwnerId != null && (isAuthorizedToEditTimelines || (owners.Length == 1 && owners[0].UserId == _userAccessor.User.UserId)),
                        CanDelete = g.Key.OwnerId != null && (isAuthorizedToEditTimelines || (owners.Length == 1 && owners[0].UserId == _userAccessor.User.UserId)),
                        IsServerDatabase = deviceInfo.EnvironmentId == g.Key.Environment.EnvironmentId,
                        Timelines = g.Select(x =>
                                new TimelineViewModel {
                                    Username = owners.First(u => x.Timeline.OwnerId == u.UserId).DisplayName,
                                    TimelineKey = x.Timeline.TimelineKey,
                                    DisplayName = x.Timeline.Name ?? "",
                                    SchemaName = x.Timeline.Schema?.Type?.Name ?? "",
                                    CurrentChangeId = x.Timeline.GetLastChangeId()?.Sequence ?? 0,
                                    UpdatedUtcTime = x.Timeline.LastUpdate.UpdatedUtcTime,
                                    Version = x.TimelineEnvironment.Environment.ApplicationVersion,
                                    DeviceDisplayName = _timelinesViewHelper.GetDeviceName(x.Timeline, deviceInfo, eid => timelineEnvironments[eid]) ?? "",
                                    CanDelete = isAuthorizedToEditTimelines || x.Timeline.OwnerId == _userAccessor.User.UserId,
                                    CanMerge = isAuthorizedToEditTimelines && x.Timeline.Schema?.Type?.Name == "CyveTor/Tags" && usersWithServerTagTimeline.Contains(x.Timeline.OwnerId) && !_serverTagTimelineService.IsServerTagTimeline(x.Timeline)
                                })
                            .ToArray(),
                        ScreenshotsDiagnostics = screenshotsDiagnostics.ContainsKey(g.Key.Environment.EnvironmentId) ? screenshotsDiagnostics[g.Key.Environment.EnvironmentId] : Array.Empty<ScreenshotsDiagnosticsViewModel>()
                    };
                })
                .OrderBy(t => t.DeviceDisplayName)
                .ToArray();
        }

        /// <summary>
        /// An unknown key returns without error. The delete runs with CancellationToken.None, so it
        /// is not cancelled by the request being aborted.
        /// </summary>
        [HttpPost]
        [Route("deleteTimeline")]
        [Authorize]
        public async Task DeleteTimeline(string timelineKey) {
            if (await _timelineService.GetTimelineAsync(timelineKey) is not { } timeline) {
                return;
            }

            await DeleteTimelineAsync(timeline, CancellationToken.None);
        }

        /// <summary>
        /// All lookup and merge logic is in MyTimelinesControllerService; this action only forwards
        /// the key.
        /// </summary>
        [HttpPost]
        [Route("mergeTimeline")]
        [Authorize]
        public async Task MergeTimeline(string timelineKey) {
            await _myTimelinesControllerService.MergeTimelineIntoServerTagTimelineAsync(timelineKey, CancellationToken.None);
        }

        /// <summary>
        /// Returns silently when the environment is missing or has no owner.
        /// </summary>
        [HttpPost]
        [Route("deleteDatabase")]
        [Authorize]
        public async Task DeleteDatabase(string databaseId) {
            if (await _timelineEnvironmentDatabase.GetAsync(databaseId) is not { OwnerId: { } ownerId }) {
                return;
            }

            var isAuthorizedToEditTimelines = _authorizationTokenAccessor.Token.IsAuthorized(Operation.EditTimelines);
            // Callers with EditTimelines select every timeline in the environment; others select
            // only their own.
            var timelines = (await _timelineService.GetTimelinesAsync()).Where(t => t.EnvironmentId == databaseId && (t.OwnerId == _userAccessor.User.UserId || isAuthorizedToEditTimelines))
                .ToArray();
            // Deleted one at a time, each under its own lock; an exception from one stops the
            // loop, leaving later timelines and the screenshots in place.
            foreach (var t in timelines) {
                await DeleteTimelineAsync(t, CancellationToken.None);
            }

            // Callers with EditTimelines remove all screenshots of the environment; others remove
            // only the ones stored under their own user id.
            if (isAuthorizedToEditTimelines) {
                await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(databaseId, CancellationToken.None);
            } else {
                await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(_userAccessor.User.UserId.ToString(), databaseId, CancellationToken.None);
            }
        }

        /// <summary>
        /// Blank or whitespace names and unknown or ownerless environments are ignored without an
        /// error.
        /// </summary>
        [HttpPost]
        [Route("renameDatabase")]
        [Authorize]
        public async Task RenameDatabase(string databaseId, string name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return;
            }

            if (await _timelineEnvironmentDatabase.GetAsync(databaseId) is not { OwnerId: { } } timelineEnvironment) {
                return;
            }

            // Owners may rename their own environment; anyone else must pass the RenameEnvironment
            // check.
            if (timelineEnvironment.OwnerId != _userAccessor.User.UserId) {
                _authorizationTokenAccessor.Token.AssertAuthorized(Operation.RenameEnvironment);
            }

            // With multitenancy on, the rename is skipped when any timeline in the environment
            // belongs to another user, even for callers holding RenameEnvironment.
            if (_multitenancySettings.Enabled) {
                var timelines = await _timelineService.GetTimelinesAsync().ConfigureAwait(false);
                if (timelines.Any(x => x.EnvironmentId == databaseId && x.OwnerId != _userAccessor.User.UserId)) {
                    return;
                }
            }

            // Passes the existing owner, so renaming leaves ownership unchanged.
            await _timelineEnvironmentDatabase.CreateOrUpdateDeviceDisplayNameAsync(timelineEnvironment.Environment.EnvironmentId, name, timelineEnvironment.OwnerId);
        }

        [HttpPost]
        [Route("deleteScreenshots")]
        [Authorize]
        public async Task DeleteScreenshots(string userId, string databaseId) {
            // Compared as strings against the caller's id; removing another user's screenshots
            // requires the EditTimelines check.
            if (userId != _userAccessor.User.UserId.ToString()) {
                _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);
            }

            await _screenshotsDiagnosticsService.DeleteScreenshotsAsync(userId, databaseId, CancellationToken.None);
        }

        /// <summary>
        /// Write access is checked before the lock is taken, so a refused caller never waits on the
        /// lock. The lock is requested with a 10 second timeout and released when the method
        /// returns, after the delete completes.
        /// </summary>
        private async Task DeleteTimelineAsync(Timeline timeline, CancellationToken cancellationToken) {
            if (!_timelineServiceHelper.HasWriteAccessToTimeline(timeline.OwnerId)) {
                throw new SecurityException("Not allowed.");
            }

            using var _ = await _timelineLockService.LockTimelineForUpdateAsync(timeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken);
            await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "UserRequest", null, cancellationToken);
        }
    }
}
