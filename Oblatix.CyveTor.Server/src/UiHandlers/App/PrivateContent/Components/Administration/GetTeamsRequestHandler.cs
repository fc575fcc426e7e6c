using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration;

/// <summary>
/// Request to fetch team names and member count.
/// </summary>
[UiRequest(UiRequestAccess.Logged)]
public record GetTeamsRequest() : IRequest<GetTeamsResponse>;

/// <summary>
/// Response containing list of team names and member count.
/// </summary>
/// <param name="TeamWithUsers">List of teams with users.</param>
public record GetTeamsResponse(GetTeamModel[] TeamWithUsers);

/// <summary>
/// Model containing team name and member count.
/// </summary>
/// <param name="TeamId">Team id.</param>
/// <param name="Name">Team name.</param>
/// <param name="Count">Count of members.</param>
/// <param name="IsExternal">Team is external and can't be changed via UI.</param>
public record GetTeamModel(int TeamId, string Name, int Count, bool IsExternal);

/// <summary>
/// Handler for <see cref="GetTeamsRequest"/>.
/// </summary>
public class GetTeamsRequestHandler : IRequestHandler<GetTeamsRequest, GetTeamsResponse>
{
    private readonly TeamDatabase _teamDatabase;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    /// <summary>
    /// Initializes a new instance of the <see cref="GetTeamsRequestHandler"/> class.
    /// </summary>
    /// <param name="teamDatabase">Team database.</param>
    /// <param name="authorizationTokenAccessor">Authorization token accessor.</param>
    public GetTeamsRequestHandler(TeamDatabase teamDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _teamDatabase = teamDatabase;
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    /// <inheritdoc/>
    public async Task<GetTeamsResponse> Handle(GetTeamsRequest request, CancellationToken cancellationToken)
    {
        // The authorization check runs before the query, so a signed-in user without ViewTeams is
        // stopped here and no team data is loaded.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.ViewTeams);
        // The cancellation token is passed to the database call, so an aborted request can stop
        // the load.
        var teams = await _teamDatabase.GetAllAsync(cancellationToken);

        // Count is the length of each team's Members array, and a team with no members reports 0.
        // IsExternal is true whenever Source is set, marking teams that come from an outside
        // source and can't be changed through the UI.
        return new GetTeamsResponse(
            teams.Select(
                    t => new GetTeamModel(
                        t.TeamId,
                        t.Name,
                        t.Members.Length,
                        t.Source != null))
                .ToArray());
    }
}
