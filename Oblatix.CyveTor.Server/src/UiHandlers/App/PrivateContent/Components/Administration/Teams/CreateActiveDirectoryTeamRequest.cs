/*
 * Turns a UI request naming a domain and group SID into a saved team whose members come from that
 * external group. Handle checks the EditTeams permission, builds the external source description
 * and passes it to CreateExternalTeam. CreateExternalTeam finds the matching team reader, loads
 * all users, parses the source details, reads the group, rejects a duplicate name and saves the
 * new team. Nothing is saved when no reader is registered for the source or the reader returns no
 * team.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Teams.ExternalSources;
using Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Http;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.User)]
public record CreateActiveDirectoryTeamRequest(string DomainName, string GroupSid)
    : IRequest<Unit>;

public class CreateActiveDirectoryTeamRequestHandler
    : IRequestHandler<CreateActiveDirectoryTeamRequest, Unit>
{
    private readonly IUserDatabase _userDatabase;
    private readonly TeamSourceRegistry _teamSourceRegistry;
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;


    public CreateActiveDirectoryTeamRequestHandler(
        IUserDatabase userDatabase,
        TeamSourceRegistry teamSourceRegistry,
        TeamDatabase teamDatabase,
        IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _userDatabase = userDatabase;
        _teamSourceRegistry = teamSourceRegistry;
        _teamDatabase = teamDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <summary>
    /// The EditTeams check comes first, so the external source and team are only built after
    /// authorization has been asserted.
    /// </summary>
    public async Task<Unit> Handle(
        CreateActiveDirectoryTeamRequest request,
        CancellationToken cancellationToken)
    {
        // Assert.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        // Create external source.
        var createExternalSource = ActiveDirectoryTeamSource.CreateExternalGroupSource(
            request.DomainName,
            request.GroupSid);

        // Create external team.
        await CreateExternalTeam(createExternalSource, cancellationToken);

        return Unit.Value;
    }

    /// <summary>
    /// The source name picks the reader from the registry, and the parsed CreateTeamSourceDetails
    /// JSON is both what the reader is given and what is stored on the new TeamSource.
    /// </summary>
    private async Task CreateExternalTeam(
        CreateExternalTeamSource externalTeamSource,
        CancellationToken cancellationToken)
    {
        // Get reader.
        var teamSourceReader = _teamSourceRegistry.GetExternalSourceTeamReader(externalTeamSource.SourceName);
        if (teamSourceReader is null)
        {
            // A source name with no registered reader ends the call without error and without
            // saving anything.
            return;
        }

        // Get users.
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken);

        // Get team.
        var sourceDetails = ReadOnlyJsonObject.Parse(externalTeamSource.CreateTeamSourceDetails);
        if (sourceDetails is null)
        {
            throw new InvalidOperationException($"Failed to create external team with values {sourceDetails.ToDotNetJson()}.");
        }

        // The reader gets the parsed details together with the full user list, and the UserIds of
        // the team it returns become the new team's members.
        var sourceTeam = await teamSourceReader.GetAsync(sourceDetails, users, cancellationToken);
        if (sourceTeam is null)
        {
            return;
        }

        // Check if team doesn't exist.
        var teams = await _teamDatabase.GetAllAsync();
        // Names are compared with OrdinalIgnoreCase, so a group named "Admins" collides with an
        // existing team "admins" and throws instead of saving a second team.
        if (teams.Any(t => t.Name.Equals(sourceTeam.Name, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"Team with name {sourceTeam.Name} already exists.");
        }

        // Create and save team.
        var team = Team
            .CreateNew(
                sourceTeam.Name,
                new TeamSource(externalTeamSource.SourceName, sourceDetails))
            .AddMembers(
                sourceTeam.UserIds.Select(u => new TeamMember(u, null)));

        await _teamDatabase.SaveAsync(team);
    }
}
