/*
 * Declares the logged-in UI request that carries a leave type's name and color, has an optional Id
 * and returns no value.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.LoggedIn)]
public record EditLeaveTypeRequest(int? Id, string TypeName, string Color) : IRequest<Unit>;
