/*
 * Changes or clears the primary team of a user. The handler checks the EditTeams operation and
 * loads the target user. It then asks the user service whether the signed-in user may set that
 * user's primary team and confirms that the chosen team is eligible. Only then does it write the
 * change through the user service.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

[UiRequest(UiRequestAccess.User)]
public record SetPrimaryTeamRequest(
    int UserId,
    int? TeamId) : IRequest<Unit>;

public class SetPrimaryTeamRequestHandler : IRequestHandler<SetPrimaryTeamRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserAccessor _userAccessor;
    private readonly IUserService _userService;
    private readonly IUserDatabase _userDatabase; 
    private readonly TeamDatabase _teamDatabase;

    public SetPrimaryTeamRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor, IUserService userService, IUserDatabase userDatabase, TeamDatabase teamDatabase)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userAccessor = userAccessor;
        _userService = userService;
        _userDatabase = userDatabase;
        _teamDatabase = teamDatabase;
    }

    public async Task<Unit> Handle(SetPrimaryTeamRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        var user = await _userDatabase.GetUserAsync(request.UserId, cancellationToken).ConfigureAwait(false);
        
        // A missing user or an unchanged value ends the request quietly, so repeating the same
        // request writes nothing.
        if (user is null || user.PrimaryTeamId == request.TeamId)
        {
            return Unit.Value;
        }

        // The permission check weighs the target user against the id of the user making the
        // request, and a refusal also returns without an error.
        var hasPermission = await _userService.CheckAllowedOperationsAsync(user, _userAccessor.User.UserId, ServerUserOperation.SetPrimaryTeam, cancellationToken).ConfigureAwait(false);
        
        if (!hasPermission)
        {
            return Unit.Value;
        }

        // A null TeamId clears the primary team and needs no team lookup.
        if (request.TeamId is not null)
        {
            var team = await _teamDatabase.GetAsync(request.TeamId.Value, cancellationToken).ConfigureAwait(false);

            // Comparing with true makes a team that was not found and a team that cannot be
            // primary for this user both end in a silent rejection.
            if (team?.CanBePrimaryTeamForUser(request.UserId) != true)
            {
                return Unit.Value;
            }
        }

        await _userService.SetPrimaryTeamAsync(request.UserId, request.TeamId, cancellationToken).ConfigureAwait(false);

        return Unit.Value;
    }
}
