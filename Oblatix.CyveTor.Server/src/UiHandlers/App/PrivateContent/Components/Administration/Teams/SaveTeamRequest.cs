/*
 * Defines the request, limited to global admin mode, that saves a team's name and its selected
 * users.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Teams;

[UiRequest(UiRequestAccess.GlobalAdminMode)]
public record SaveTeamRequest(int? TeamId, string TeamName, string[] SelectedUsers) : IRequest<Unit>;
