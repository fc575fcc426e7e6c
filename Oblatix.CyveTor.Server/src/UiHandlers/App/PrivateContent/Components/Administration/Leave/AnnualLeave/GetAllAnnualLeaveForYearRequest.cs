/*
 * Admin-only request for every user's annual leave allowance in the given year.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest(UiRequestAccess.Admin)]
public record GetAllAnnualLeaveForYearRequest(int Year) : IRequest<GetAllAnnualLeaveForYearResponse>;
