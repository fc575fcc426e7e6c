/*
 * Re-reads user details from Active Directory for one user or for all users. After the EditTeams
 * check, users are loaded from the database, narrowed to Windows accounts, and passed to the user
 * service in a single call.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.Users;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Users;

[UiRequest(UiRequestAccess.System)]
public record RefreshUserDetailsFromActiveDirectoryRequest(int? UserId) : IRequest<Unit>;

public class RefreshUserDetailsFromActiveDirectoryRequestHandler : IRequestHandler<RefreshUserDetailsFromActiveDirectoryRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IUserDatabase _userDatabase;
    private readonly IUserService _userService;

    public RefreshUserDetailsFromActiveDirectoryRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase, IUserService userService)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _userDatabase = userDatabase;
        _userService = userService;
    }

    public async Task<Unit> Handle(RefreshUserDetailsFromActiveDirectoryRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTeams);

        // A null UserId selects every user; otherwise only that id is fetched. The type comparison
        // ignores case, so "windows" also matches, and accounts of other types are never sent to
        // the refresh.
        var users = (request.UserId is null ? await _userDatabase.GetAllUsersAsync(cancellationToken) : await _userDatabase.GetUsersAsync(CancellationToken.None, request.UserId.Value))
                    .Where(x => x.UserType.EqualsIgnoringCase("Windows"));
        
        await _userService.UpdateUserDetailsFromActiveDirectoryAsync(users, CancellationToken.None); // We don't want UpdateUserDetailsFromActiveDirectoryAsync query to be interrupted when a user closes connection query by refreshing or closing page
        
        // No data is returned, so the caller only learns that the refresh has finished.
        return Unit.Value;
    }
}
