/*
 * Admin-only request to create or update an annual leave allowance; a null Id means a new record
 * is created.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest(UiRequestAccess.Admin)]
public record EditAnnualLeaveRequest(int? Id, int UserId, int Year, decimal NumberOfDays, decimal? CarryOverDays, DateOnly? CarryOverExp) : IRequest<Unit>;
