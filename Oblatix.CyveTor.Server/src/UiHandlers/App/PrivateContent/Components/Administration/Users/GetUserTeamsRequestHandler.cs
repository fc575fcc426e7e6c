/*
 * Returns the teams a given user may have as primary team, together with that user's current
 * primary team when it is one of them. The handler checks the EditTeams operation on the caller's
 * token, then loads the user and reads every team. It keeps only the teams eligible to be that
 * user's primary team and sorts them by name.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

[UiRequest(UiRequestAccess.User)]
public record GetUserTeamsRequest(
    int UserId
) : IRequest<GetUserTeamsResponse>;

public record GetUserTeamsResponse(
    TeamModel[] Teams,
    int? PrimaryTeamId
);

public record TeamModel(
    int TeamId,
    string Name
);

public class GetUserTeamsRequestHandler : IRequestHandler<GetUserTeamsRequest, GetUserTeamsResponse>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly TeamDatabase _teamDatabase;

    public GetUserTeamsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        IUserDatabase userDatabase,
        TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }
    
    public async Task<GetUserTeamsResponse> Handle(GetUserTeamsRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);

        // An unknown user id is reported as a validation failure rather than as an empty list.
        if (user == null)
        {
            throw new OperationValidationException($"User with ID {request.UserId} not found.");
        }

        var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    
        var teamModels = teams
            .Where(t => t.CanBePrimaryTeamForUser(request.UserId))
            .Select(t => new TeamModel(t.TeamId, t.Name))
            .OrderBy(t => t.Name)
            .ToArray();

        // The current primary team id is sent back only if it matches one of the eligible models.
        // For example, primary team 7 with eligible teams 3 and 7 returns 7, but with only team 3,
        // or with no teams at all, it returns null.
        return new GetUserTeamsResponse(teamModels, user.PrimaryTeamId is not null && !teamModels.All(t => t.TeamId != user.PrimaryTeamId.Value) ? user.PrimaryTeamId : null);
    }
}
