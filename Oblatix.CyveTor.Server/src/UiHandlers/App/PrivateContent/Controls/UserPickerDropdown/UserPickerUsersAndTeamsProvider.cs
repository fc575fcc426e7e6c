/*
 * Builds the data for a user picker dropdown: users including archived ones, the teams the caller
 * may view, an optional "everyone" entry and a "me" entry for the current user. A caller with full
 * team-view rights sees every team and every user. Otherwise teams are limited to the token's
 * authorized team IDs, and users are limited to members of those teams. Only memberships without
 * an environment ID count, both when filtering users and when listing teams.
 */
using Oblatix.CyveTor.Server.Security;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown
{
    public class UserPickerUsersAndTeamsProvider
    {
        private readonly IUserDatabase _userDatabase;
        private readonly TranslationCache _translationCache;
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        private readonly TeamDatabase _teamDatabase;
        private readonly IUserAccessor _userAccessor;

        public UserPickerUsersAndTeamsProvider(
            IUserAccessor userAccessor,
            TeamDatabase teamDatabase,
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            IUserDatabase userDatabase,
            TranslationCache translationCache)
        {
            _userAccessor = userAccessor;
            _teamDatabase = teamDatabase;
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _userDatabase = userDatabase;
            _translationCache = translationCache;
        }

        public async Task<UserPickerModel> Get(CancellationToken cancellationToken = default)
        {
            var users = await _userDatabase
                .GetAsync(UserDatabaseQuery.All with { IncludeArchived = true }, cancellationToken)
                .ConfigureAwait(false);

            var teams = Array.Empty<Team>();
            UserPickerTeamModel? everyone = null;

            var translation = await _translationCache
                .GetTranslationAsync(cancellationToken: cancellationToken)
                .ConfigureAwait(false);

            // Full team-view rights add the "everyone" entry with team ID 0 and leave the user
            // list unfiltered.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewTeams))
            {
                teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).ToArray();
                everyone = new UserPickerTeamModel(0, translation.Translate("everyone"));
            }
            else
            {
                // With no authorized team IDs, teams stay empty, so the member set is empty and
                // every user is filtered out, leaving only the "me" entry.
                var teamIds = _authorizationTokenAccessor.Token.GetAuthorizedTeamIds(Operation.ViewTeams);

                if (teamIds.Any())
                {
                    teams = (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false))
                        .Where(t => teamIds.Contains(t.TeamId))
                        .ToArray();
                }

                var teamMemberIds = teams
                    .SelectMany(t => t.Members
                        .Where(tm => tm.EnvironmentId == null)
                        .Select(m => m.UserId))
                    .ToHashSet();

                users = users
                    .Where(u => teamMemberIds.Contains(u.UserId))
                    .ToArray();
            }

            // The current user always gets the translated "me" entry, even when filtered out
            // above, and is excluded from the sorted user list below.
            var meUser = new UserPickerUserModel(
                _userAccessor.User.UserId,
                _userAccessor.User.Name,
                translation.Translate("me"));

            // Teams whose members all carry an environment ID are dropped, even when the caller
            // may view them.
            var teamModels = teams
                .Where(t => t.Members.Any(m => m.EnvironmentId == null))
                .Select(i => new UserPickerTeamModel(i.TeamId, i.Name))
                .OrderBy(t => t.TeamName)
                .ToArray();

            var userModels = users
                .Where(u => u.UserId != _userAccessor.User.UserId)
                .Select(i => new UserPickerUserModel(i.UserId, i.Name, i.Name))
                .OrderBy(u => u.UserName)
                .ToArray();

            return new UserPickerModel(everyone, meUser, teamModels, userModels);
        }
    }
}
