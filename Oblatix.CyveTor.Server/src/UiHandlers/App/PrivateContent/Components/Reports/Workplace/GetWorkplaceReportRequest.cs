/*
 * Asks for one user's workplace report over a From–To date span, limited to requests with a user.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

[UiRequest(UiRequestAccess.RequireUser)]
public record GetWorkplaceReportRequest
    (int UserId, DateOnly From, DateOnly To) : IRequest<GetWorkplaceReportResponse>;
