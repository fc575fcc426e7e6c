/*
 * Defines the authenticated request for leave settings and its response of five flags, plus a
 * leave type model record with the same fields as GetAllLeaveTypeModel.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Leave.LeaveType;

[UiRequest(UiRequestAccess.AuthenticationRequired)]
public record GetLeaveSettingsRequest : IRequest<GetLeaveSettingsResponse>;

/// <summary>
/// The first four flags come from app settings; ContentEditorExists is derived from user
/// permissions.
/// </summary>
public record GetLeaveSettingsResponse(
    bool IsApprovalRequired,
    bool UsersCanSeeOtherUsersLeaves,
    bool TeamContentEditorCanSkipApproval,
    bool UserCanTakeHalfDayLeave,
    bool ContentEditorExists);

public record GetAllForAdminLeaveTypeModel(int Id, string Name, string Color, string? SpecialType, bool IsEditable);
