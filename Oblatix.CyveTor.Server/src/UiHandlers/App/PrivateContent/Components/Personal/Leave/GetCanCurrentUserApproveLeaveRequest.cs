/*
 * Declares a UI request asking whether the current user may approve leave, optionally for a given
 * leave owner's user id.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

[UiRequest]
public record GetCanCurrentUserApproveLeaveRequest(
    int? LeaveUserId
): IRequest<GetCanCurrentUserApproveLeaveResponse>;
