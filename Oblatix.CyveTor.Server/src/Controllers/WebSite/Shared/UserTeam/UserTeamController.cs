/*
 * Lists the users and teams whose timelines the caller may view, at one of three levels. A global
 * ViewTimelines right returns every team and every user with an active timeline. Team-scoped
 * rights return only those teams, their members and the caller. Without either, the result is the
 * caller alone with no teams. GetUserTeamModelsAsync turns each user into a view model with
 * devices: it drops deleted users, hides other people's private timelines, and sorts everything by
 * name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.ServerTagging;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.CommonQueries;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.UserTeam
{
    [Route("ui-api/analytics/userTeam")]
    public class UserTeamController : Controller
    {
        private readonly CommonReportingQueries _commonReportingQueries;
        private readonly TeamDatabase _teamDatabase;
        private readonly IUserAccessor _userAccessor;
        private readonly ServerTagTimelineService _serverTagTimelineService;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly GlobalAppSettings _globalAppSettings;
        private readonly TimelinesViewHelper _timelinesViewHelper;

        public UserTeamController(CommonReportingQueries commonReportingQueries, TeamDatabase teamDatabase,
            IUserAccessor userAccessor, ServerTagTimelineService serverTagTimelineService,
            IAuthorizationTokenAccessor authorizationTokenAccessor, GlobalAppSettings globalAppSettings,
            TimelinesViewHelper timelinesViewHelper)
        {
            _commonReportingQueries = commonReportingQueries;
            _teamDatabase = teamDatabase;
            _userAccessor = userAccessor;
            _serverTagTimelineService = serverTagTimelineService;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _timelinesViewHelper = timelinesViewHelper;
        }

        [Authorize]
        [HttpGet()]
        [Route("")]
        public async Task<object> Get()
        {
            // The global right is checked first; the team-scoped lookup below runs only when it is
            // absent.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTimelines))
            {
                var teams = await _teamDatabase.GetAllAsync(CancellationToken.None);
                var teamDtos = teams.Select(t => new TeamViewModel
                {
                    TeamId = t.TeamId.ToString(),
                    Name = t.Name
                }).OrderBy(x => x.Name).ToArray();

                var serverUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);
                var users = await GetUserTeamModelsAsync(serverUsers, CancellationToken.None);

                 var userDtos = users.OrderBy(x => x.Name).ToArray();

                return new UserTeamModel
                {
                    Users = userDtos,
                    Teams = teamDtos
                };
            }

            // Team ids for which the token grants ViewTimelines; if there are none, control falls
            // to the caller-only branch.
            var teamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTimelines);
            if (teamIds.Any())
            {
                var allTeams = await _teamDatabase.GetAllAsync(CancellationToken.None);

                // Keeps only the stored teams whose id is among the authorized ids.
                var teams = allTeams.Where(t => teamIds.Any(ti => ti == t.TeamId)).ToArray();

                var teamDtos = teams.Select(t => new TeamViewModel
                {
                    TeamId = t.TeamId.ToString(),
                    Name = t.Name
                }).OrderBy(x => x.Name).ToArray();

                // Gathers the members of every allowed team into one array; Distinct drops repeats
                // as judged by the member type's equality.
                var members = teams.SelectMany(t => t.Members).Distinct().ToArray();

                var serverUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);
                // A user passes if they are a member of an allowed team or are the caller. The
                // caller test sits inside Any, so it takes effect only when at least one member
                // exists.
                var membersUsers = serverUsers.Where(u => members.Any(m => m.UserId == u.UserId || u.UserId == _userAccessor.User.UserId));
                var users = await GetUserTeamModelsAsync(membersUsers, CancellationToken.None);

                var userDtos = users.OrderBy(x => x.Name).ToArray();

                return new UserTeamModel
                {
                    Users = userDtos,
                    Teams = teamDtos
                };
            }
            else
            {
                // No global or team right: the caller is filtered out of the active-timeline users
                // and returned alone, with an empty team list.
                var serverUsers = await _commonReportingQueries.GetAllUsersWithActiveTimelinesAsync(CancellationToken.None);
                var members = serverUsers.Where(u => u.UserId == _userAccessor.User.UserId);
                var users = await GetUserTeamModelsAsync(members, CancellationToken.None);

                var userDtos = users.OrderBy(x => x.Name).ToArray();

                return new UserTeamModel
                {
                    Users = userDtos,
                    Teams = []
                };
            }
        }

        /// <summary>
        /// Devices are loaded once and shared by every user, and the environment id comes from the
        /// settings snapshot. Each non-deleted user gets the devices that have at least one
        /// timeline the user owns which is either the caller's own or not private. The device's Id
        /// and Name come from the source's first timeline, which need not be the matching one. A
        /// device counts as a server tag timeline if any of its timelines is one.
        /// </summary>
        private async Task<UserViewModel[]> GetUserTeamModelsAsync(IEnumerable<CommonReportUser> serverUsers,
            CancellationToken cancellationToken)
        {
            var sources = await _commonReportingQueries.GetDevicesAsync(null, cancellationToken);
            var globalAppSettingsSnapshot = _globalAppSettings.GetSnapshot();
            var deviceInfo = globalAppSettingsSnapshot.GetEnvironment();
            return serverUsers
                .Where(u => u.Status != ServerUserStatus.Deleted)
                .Select(u =>
                {
                    // The ownership and privacy test, for example, lets the caller see all of
                    // their own timelines but only other users' non-private ones.
                    var userDevices = sources
                        .Where(s => s.Timelines.Any(t => t.Owner.UserId == u.UserId && (t.Owner.UserId == _userAccessor.User.UserId || !t.IsPrivate)))
                        .Select(s => new DeviceModel()
                        {
                            Id = s.Timelines.First().EnvironmentId,
                            Name = _timelinesViewHelper.GetDeviceName(s.Timelines.First().EnvironmentId, deviceInfo.EnvironmentId, () => s.DeviceName),
                            IsServerTagTimeline = s.Timelines.Any(t=>_serverTagTimelineService.IsServerTagTimeline(t.EnvironmentId, t.SchemaName, deviceInfo.EnvironmentId))
                        })
                        .OrderBy(x => x.IsServerTagTimeline)
                        .ThenBy(x=>x.Name)
                        .ToArray();

                    return new UserViewModel
                    {
                        UserId = u.UserId.ToString(),
                        Name = u.DisplayName,
                        Devices = userDevices.Length > 1 ? userDevices : []
                    };
                })
                .ToArray();
        }
    }
}
