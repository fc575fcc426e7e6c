/*
 * Builds the leave settings response from a global settings snapshot and a permission check. Four
 * flags are read straight from the snapshot. The fifth comes from loading every user and asking
 * the authorization reader which of them may perform EditLeave on the server resource.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

public class GetLeaveSettingsRequestHandler : IRequestHandler<GetLeaveSettingsRequest, GetLeaveSettingsResponse>
{
    private readonly AuthorizationReader _authorizationReader;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;

    public GetLeaveSettingsRequestHandler(IUserDatabase userDatabase, GlobalAppSettings globalAppSettings, AuthorizationReader authorizationReader)
    {
        _userDatabase = userDatabase;
        _globalAppSettings = globalAppSettings;
        _authorizationReader = authorizationReader;
    }

    public async Task<GetLeaveSettingsResponse> Handle(GetLeaveSettingsRequest request, CancellationToken cancellationToken)
    {
        // All four setting flags below are read from this one snapshot; null and false are passed
        // through as is.
        var settings = _globalAppSettings.GetSnapshot(null, false);

        var approvalRequired = settings.GetLeaveApprovalRequired();
        var usersCanSeeOtherUsersLeaves = settings.GetUsersCanSeeOtherUsersLeaves();
        var teamContentEditorCanSkipApproval = settings.GetTeamContentEditorCanSkipApproval();
        var userCanTakeHalfDayLeave = settings.GetHalfDayLeaveEnabled();

        // Every user is loaded and handed to the authorization check, so this step's cost grows
        // with the user count.
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        var contentEditors = await _authorizationReader.GetAuthorizedUsersAsync(
            ResourceKey.Server, Operation.EditLeave, allUsers, cancellationToken).ConfigureAwait(false);

        // True when at least one user holds EditLeave; an empty user list gives zero editors and
        // false.
        var contentEditorExists = contentEditors.Length > 0;

        return new GetLeaveSettingsResponse(
            approvalRequired,
            usersCanSeeOtherUsersLeaves,
            teamContentEditorCanSkipApproval,
            userCanTakeHalfDayLeave,
            contentEditorExists);
    }
}
