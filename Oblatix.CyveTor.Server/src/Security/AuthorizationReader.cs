/*
 * Answers authorization questions from a cache of per-user permissions and the stored team list. A
 * token carries the operations granted per resource key and the resource IDs granted per resource
 * type and operation. Team-scoped grants are resolved by loading all teams and matching members
 * whose EnvironmentId is null. The methods that read the cache refresh it first when it is older
 * than one minute, so results can lag permission changes by up to that age.
 */
using System.Security;
using Oblatix.CyveTor.Server.Teams;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

public class AuthorizationReader(AuthorizerCache authorizerCache, TeamDatabase teamDatabase, IUserDatabase userDatabase)
{
    private static readonly TimeSpan AuthorizerCacheMaxAge = TimeSpan.FromMinutes(1);

    public async Task<AuthorizationToken> CreateAuthorizationTokenAsync(AuthorizationUser user, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task($"{nameof(AuthorizationReader)}.CreateAuthorizationToken");
        // Null check kept despite the non-null type; a null user gets an empty token that
        // authorizes nothing. New dictionaries keep it unequal to NotSet, which passes every check.
        if (user == null!)
            return new AuthorizationToken(
                new Dictionary<ResourceKey, IReadOnlySet<Operation>>(),
                new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());
        
        // The refresh runs before both lookups, so operations and resource IDs are read after the
        // same staleness check.
        await authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
        var authorizedOperations = authorizerCache.GetAuthorizedOperations(user.UserId, user.IsArchived);
        var authorizedResourceIds = authorizerCache.GetAuthorizedResourceIds(user.UserId, user.IsArchived);
        return new AuthorizationToken(authorizedOperations, authorizedResourceIds);
    }
    
    public Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resourceKey, Operation operation, ServerUser[] users, CancellationToken cancellationToken = default)
    {
        return GetAuthorizedUsersAsync([resourceKey], operation, users, cancellationToken);
    }
    
    public async Task<ServerUser[]> GetAuthorizedUsersAsync(IReadOnlyList<ResourceKey> resourceKeys, Operation operation, ServerUser[] users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(AuthorizationReader)}.GetAuthorizedUserIds");
        // An empty input is returned unchanged and skips the cache refresh.
        if (!users.Any())
            return users;

        await authorizerCache.RefreshIfStaleAsync(AuthorizerCacheMaxAge, cancellationToken).ConfigureAwait(false);
        return users
            .Where(u =>
            {
                // A user passes if any one of the keys grants the operation. The user's operation
                // map is fetched again for each key.
                return resourceKeys.Any(resourceKey =>
                {
                    // Here the archived flag comes from ActiveStatus on ServerUser, not from an
                    // AuthorizationUser.
                    var authorized = authorizerCache.GetAuthorizedOperations(u.UserId, u.ActiveStatus == ServerUserStatus.Archived);
                    return authorized.TryGetValue(resourceKey, out var operationSet) && operationSet.Contains(operation);
                });
            })
            .ToArray();
    }
    
    public async Task AssertAuthorizedAsync(AuthorizationToken token, int? targetUserId, Operation operation, CancellationToken cancellationToken = default)
    {
        var isAuthorized = await IsAuthorizedAsync(token, targetUserId, operation, cancellationToken).ConfigureAwait(false);
        if (!isAuthorized)
            throw new SecurityException($"Unauthorized operation for user {targetUserId}: {operation}");
    }

    public async Task<bool> IsAuthorizedAsync(AuthorizationToken token, int? targetUserId, Operation operation, CancellationToken cancellationToken = default)
    {
        using var _ = Profiler.Task($"{nameof(AuthorizationReader)}.{nameof(IsAuthorizedAsync)}");
        // When the token's own check passes, no team lookup is needed.
        if (token.IsAuthorized(operation))
            return true;
        
        // Otherwise authorization can only come through teams, and a token with no team grant for
        // the operation is refused without touching the database.
        var authorizedTeamIds = token.GetAuthorizedTeamIds(operation);
        if (!authorizedTeamIds.Any())
            return false;
        
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // With no target user, any existing authorized team is enough. With a target, that user
        // must be an environment-less member of an authorized team. For example, with authorized
        // teams {3} and team 3 holding user 7 with a null EnvironmentId, target 7 returns true and
        // target 8 returns false.
        return teams.Any(t => authorizedTeamIds.Contains(t.TeamId) && (targetUserId == null || t.Members.Any(m => m.UserId == targetUserId && m.EnvironmentId == null)));
    }

    public async Task<ServerUser[]> GetTargetUsersForOperationAsync(AuthorizationUser user, Operation operation, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(AuthorizationReader)}.{nameof(GetTargetUsersForOperationAsync)} (all users)");
        // Archived users are excluded before the authorization filter runs.
        var users = await userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
        return await GetTargetUsersForOperationAsync(user, operation, users, cancellationToken);
    }
    
    public async Task<ServerUser[]> GetTargetUsersForOperationAsync(AuthorizationUser user, Operation operation, ServerUser[] users, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(AuthorizationReader)}.{nameof(GetTargetUsersForOperationAsync)}");
        if (!users.Any())
            return users;
        
        var token = await CreateAuthorizationTokenAsync(user, cancellationToken).ConfigureAwait(false);
        // When the token's overall operation set contains the operation, every user is returned
        // unfiltered.
        if (token.GetAuthorizedOperations().Contains(operation))
            return users;
        
        // Otherwise only team IDs granted for this operation can widen access, and having none
        // yields an empty result.
        var teamIds = token.GetAuthorizedResourceIds(new ResourceTypeOperation(ResourceType.Team, operation));
        if (!teamIds.Any())
            return [];

        // Team IDs are stored as strings and parsed to int here. A non-numeric ID would make
        // int.Parse throw.
        var authorizedTeamIds = teamIds.Select(int.Parse).ToHashSet();
        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // Only members with no environment ID count, matching IsAuthorizedAsync. For example, with
        // teams {2,5} and team 2 holding users 4 and 9 (9 with an environment set), only user 4 is
        // kept.
        var teamMemberIds = teams
            .Where(t => authorizedTeamIds.Contains(t.TeamId))
            .SelectMany(t => t.Members.Where(tm => tm.EnvironmentId == null).Select(m => m.UserId))
            .ToHashSet();
        
        return users.Where(u => teamMemberIds.Contains(u.UserId)).ToArray();
    }
}
