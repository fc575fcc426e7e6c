/*
 * Removes data that still refers to teams no longer in the team database: server roles, team email
 * report settings and team assignments. The set of surviving team ids is read once and shared by
 * all three cleanups. Each cleanup commits separately, so if a later step throws, the earlier
 * deletions stay committed.
 */
using Oblatix.CyveTor.Server.Security.ServerRoles;
using Oblatix.CyveTor.Server.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Teams;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.Teams;

public class TeamGarbageCollector
{
    private readonly TeamDatabase _teamDatabase;
    private readonly GlobalAppSettings _appSettings;
    private readonly TimeProvider _timeProvider;
    private readonly ServerRolesGarbageCollector _serverRolesGarbageCollector;
    private readonly ILogger<TeamGarbageCollector> _logger;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public TeamGarbageCollector(
        TeamDatabase teamDatabase,
        GlobalAppSettings appSettings,
        TimeProvider timeProvider,
        ServerRolesGarbageCollector serverRolesGarbageCollector,
        ILogger<TeamGarbageCollector> logger,
        AssignmentUpdaterFactory assignmentUpdaterFactory)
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
        // Held until the method returns, after the last commit, so the team list read below stays
        // under the update lock for every cleanup step.
        using var teamUpdateLock = await _teamDatabase.LockForUpdateAsync(cancellationToken).ConfigureAwait(false);
        var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // With no teams at all, this set is empty and every team reference in the steps below is
        // collected.
        var teamIdsToKeep = allTeams.Select(t => t.TeamId).ToHashSet();

        await _serverRolesGarbageCollector.CollectGarbage(teamIdsToKeep, cancellationToken).ConfigureAwait(false);

        using var updater = await _appSettings.GetUpdaterForGlobalScopeAsync();
        // Uses the same time provider and logger as the collector, within the global-scope
        // settings updater committed just below.
        updater.CollectTeamEmailReportGarbage(teamIdsToKeep, _logger, _timeProvider);
        await updater.CommitAsync(cancellationToken);

        using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false); 
        
        // The property pattern matches only non-null team assignees, so user assignees are never
        // touched here. Example: with teams 1 and 2 kept, an assignment to team 3 is deleted and
        // one to team 2 stays.
        assignmentUpdater.DeleteRange(a =>
            a.Key.Assignee is
            {
                Type: AssigneeType.Team
            }
            && !teamIdsToKeep.Contains(a.Key.Assignee.Id));
        
        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
    }
}
