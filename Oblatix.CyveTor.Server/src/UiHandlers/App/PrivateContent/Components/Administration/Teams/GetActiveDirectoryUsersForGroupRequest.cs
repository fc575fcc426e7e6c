/*
 * Declares the UI request carrying a domain name and group SID, answered with a
 * GetActiveDirectoryUsersForGroupResponse.
 */
using Oblatix.CyveTor.Server.ActiveDirectory;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.User)]
public record GetActiveDirectoryUsersForGroupRequest(string DomainName, string GroupSid)
    : IRequest<GetActiveDirectoryUsersForGroupResponse>;
