/*
 * Removes data left behind by deleted teams. Under the team update lock, it reads the current team
 * IDs and passes that set to three places: the server-roles collector, the global-scope app
 * settings updater for team email reports, and the assignment updater. Each of these drops entries
 * for teams outside the set. One call runs one pass; the scheduler in this namespace drives the
 * repeats.
 */
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Teams;

/// <summary>
/// This class is responsible for cleaning up of deleted team-related data.
/// </summary>
public class TeamGarbageCollector
{
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly TimeProvider _timeProvider;
    private readonly ServerRolesGarbageCollector _serverRolesGarbageCollector;
    private readonly ILogger<TeamGarbageCollector> _logger;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public TeamGarbageCollector(TeamDatabase teamDatabase, GlobalAppSettings appSettings, TimeProvider timeProvider, ServerRolesGarbageCollector serverRolesGarbageCollector, ILogger<TeamGarbageCollector> logger, AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _teamDatabase = teamDatabase;
        _appSettings = appSettings;
        _timeProvider = timeProvider;
        _serverRolesGarbageCollector = serverRolesGarbageCollector;
        _logger = logger;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }

    public async Task DeleteTeamRelatedGarbageAsync(CancellationToken cancellationToken)
    {
        // We don't need to lock everything, but we need to prevent concurrent team changes. Strictly speaking, it is
        // necessary to prevent deleting the assignments assigned to a team that is just being created right now.
        using var teamUpdateLock = await _teamDatabase.LockForUpdateAsync(cancellationToken).ConfigureAwait(false);
        
        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // If no teams exist, the set is empty and every team-assigned entry below is removed.
        var teamIdsToKeep = teams.Select(a => a.TeamId).ToHashSet();
            
        await _serverRolesGarbageCollector.CollectGarbage(teamIdsToKeep, cancellationToken).ConfigureAwait(false);
        
        using (var updater = await _appSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None))
        {
            // Email report settings are pruned and committed before assignments are touched, so a
            // failure in the assignment step leaves that cleanup already saved.
            updater.CollectTeamEmailReportGarbage(teamIdsToKeep, _logger, _timeProvider);
            await updater.CommitAsync(cancellationToken);
            
            using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken)
                .ConfigureAwait(false);

            // An assignment with a null assignee fails the Team check through the null-conditional
            // and is kept. Only team assignees whose ID is absent from the set are deleted: with
            // teams {1, 2}, an assignment to team 3 goes.
            assignmentUpdater.DeleteRange(
                a => a.Key.Assignee?.Type == AssigneeType.Team && !teamIdsToKeep.Contains(a.Key.Assignee.Id));

            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
    }
}
