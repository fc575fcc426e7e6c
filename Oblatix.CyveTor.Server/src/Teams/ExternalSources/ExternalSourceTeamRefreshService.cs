/*
 * Keeps teams that are linked to an external source in step with that source, by reading each
 * team's remote name and member ids and saving any difference. Both public entry points take a
 * per-team async lock and load all users before calling the private refresh, which looks up a
 * reader by the team's source name. An in-memory table of last refresh times, shared by every
 * call, lets the bulk path skip teams refreshed within a minimum age.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Shared.AsyncHelpers;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.TimeProviders;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources;

public class ExternalSourceTeamRefreshService
{
    public ExternalSourceTeamRefreshService(
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase,
        TeamSourceRegistry teamSourceRegistry)
    {
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
        _teamSourceRegistry = teamSourceRegistry;
    }

    /// <summary>
    /// Refreshes specific team.
    /// </summary>
    public async Task<Team?> RefreshTeamAsync(int teamId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ExternalSourceTeamRefreshService.RefreshTeamAsync", null);
        // The lock is keyed by team id, so a single refresh and a bulk refresh of the same team
        // run one at a time, while different teams can refresh in parallel.
        using var __ = await _teamRefreshLock.LockAsync(teamId.ToString(), cancellationToken).ConfigureAwait(false);
        var team = await _teamDatabase.GetAsync(teamId, cancellationToken).ConfigureAwait(false);
        if (team == null) return team;
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // A zero minimum age means any non-negative time since the last refresh passes the
        // throttle check, so an explicit request reads the source even just after a scheduled
        // refresh.
        return await RefreshTeamAsync(team, allUsers, TimeSpan.Zero, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes all teams that were not refreshed within specified minimum refresh age.
    /// </summary>
    public async IAsyncEnumerable<Team> RefreshAllTeamsAsync(
        TimeSpan minRefreshAge,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("ExternalSourceTeamRefreshService.RefreshTeamAsync", null);

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // With no teams at all, the user list is never loaded.
        if (!teams.Any()) yield break;

        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        List<Exception> exceptions = new List<Exception>();
        // Teams without a source have nothing to sync and are skipped.
        foreach (var team in teams.Where(t => t.Source != null))
        {
            Team? refreshed = null;
            // C# forbids yield return inside a try that has a catch, so the result is kept in a
            // variable and yielded after the lock is released; a failing team is recorded and the
            // rest still refresh.
            try
            {
                using var __ = await _teamRefreshLock.LockAsync(team.TeamId.ToString(), cancellationToken)
                    .ConfigureAwait(false);
                var fresh = await _teamDatabase.GetAsync(team.TeamId, cancellationToken).ConfigureAwait(false);
                // A team deleted since the list was loaded is skipped.
                if (fresh != null)
                {
                    refreshed = await RefreshTeamAsync(
                        team, allUsers, minRefreshAge, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            if (refreshed != null)
            {
                yield return refreshed;
            }
        }

        // Callers see the collected failures only after every successful team has been yielded.
        if (exceptions.Any())
            throw new AggregateException("Exceptions during team refresh:", exceptions);
    }

    private async Task<Team?> RefreshTeamAsync(
        Team team, ServerUser[] allUsers, TimeSpan minRefreshAge, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task("RefreshTeamAsync", null);
        if (team.Source == null) return team;
        var utcNow = Clock.DateTimeUtcNow();
        DateTime lastRefreshTime;
        bool hasLastRefreshTime;
        lock (_lastRefreshUtcTimeByTeamId)
        {
            hasLastRefreshTime = _lastRefreshUtcTimeByTeamId.TryGetValue(team.TeamId, out lastRefreshTime);
        }
        // Example: minimum age one minute, last refresh 10:00:00, now 10:00:30; 30 seconds is
        // under 60, so the team is returned without contacting the source.
        if (hasLastRefreshTime &&
            utcNow - lastRefreshTime < minRefreshAge)
        {
            return team;
        }

        IExternalSourceTeamReader? sourceReader = _teamSourceRegistry.GetExternalSourceTeamReader(team.Source.Name);
        // With no registered reader the team is returned unchanged and no refresh time is
        // recorded, so the next call tries again.
        if (sourceReader == null)
        {
            return team;
        }

        var remoteTeam = await sourceReader.GetAsync(team.Source.Details, allUsers, cancellationToken)
            .ConfigureAwait(false);
        var refreshedTeam = team;

        if (remoteTeam != null)
        {
            refreshedTeam = team.UpdateName(remoteTeam.Name);
            // The set comparison ignores member order, so members are replaced only when the
            // remote id set differs; new members get null as their second value.
            if (!remoteTeam.UserIds.SetEquals(team.Members.Select(tm => tm.UserId)))
            {
                refreshedTeam = refreshedTeam.SetMembers(remoteTeam.UserIds.Select(id => new TeamMember(id, null)));
            }

            // The database write is skipped when the comparison finds the team unchanged.
            if (refreshedTeam != team)
            {
                refreshedTeam = await _teamDatabase.SaveAsync(refreshedTeam, cancellationToken).ConfigureAwait(false);
            }
        }

        // The time recorded is the one taken before the remote call, and it is recorded even when
        // the source returned no team; the lock is needed because different teams refresh
        // concurrently.
        lock (_lastRefreshUtcTimeByTeamId)
        {
            _lastRefreshUtcTimeByTeamId[team.TeamId] = utcNow;
        }

        return refreshedTeam;
    }

    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    /// <summary>
    /// Held only in memory and empty at start, so the first refresh of each team after startup
    /// always contacts its source.
    /// </summary>
    private readonly Dictionary<int, DateTime> _lastRefreshUtcTimeByTeamId = new();
    private readonly AsyncLockWithKey _teamRefreshLock = new(true);
}
