/*
 * Defines a request, open to unauthenticated callers, that lists leave types, and a response
 * holding them as id, name, color, optional special type and editable flag.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Shared.LeaveOfAbsence;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.AuthenticationNotRequired)]
public record GetAllLeaveTypesRequest : IRequest<GetAllLeaveTypesResponse>;

public record GetAllLeaveTypesResponse(GetAllLeaveTypeModel[] Types);

public record GetAllLeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable);
