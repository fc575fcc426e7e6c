/*
 * Declares the UI request that saves annual leave for a year, with an optional carry-over expiry
 * date and per-user entries.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.AnnualLeave;

[UiRequest]
public record SaveAnnualLeavesRequest(int Year, DateOnly? CarryOverExpDate, SaveAnnualLeaveUserModel[] Users) : IRequest<Unit>;
