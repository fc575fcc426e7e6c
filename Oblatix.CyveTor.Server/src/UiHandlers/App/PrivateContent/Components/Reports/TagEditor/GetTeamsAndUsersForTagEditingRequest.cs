/*
 * Request and response records for the tag editor's user picker data; the request has no
 * parameters and needs TeamManagement UI access.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

[UiRequest(UiRequestAccess.TeamManagement)]
public record GetTeamsAndUsersForTagEditingRequest : IRequest<GetTeamsAndUsersForTagEditingResponse>;

public record GetTeamsAndUsersForTagEditingResponse(UserPickerModel UserPickerData);
