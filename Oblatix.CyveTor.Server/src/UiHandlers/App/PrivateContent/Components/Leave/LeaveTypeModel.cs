/*
 * Copies a reports leave type into the UI record, turning its SpecialType string into the
 * SpecialLeaveTypeModel enum.
 */
using System;
using LeaveTypeModelWeb = Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models.LeaveTypeModel;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public record LeaveTypeModel(
    int Id,
    string Name,
    string Color,
    SpecialLeaveTypeModel? SpecialType,
    bool IsEditable
)
{
    /// <summary>
    /// Enum.Parse is case-sensitive and throws ArgumentException when SpecialType names no member.
    /// A null SpecialType gives null.
    /// </summary>
    public static LeaveTypeModel Create(LeaveTypeModelWeb leaveType)
    {
        return new LeaveTypeModel(
            leaveType.Id,
            leaveType.Name,
            leaveType.Color,
            leaveType.SpecialType != null ? Enum.Parse<SpecialLeaveTypeModel>(leaveType.SpecialType) : null,
            leaveType.IsEditable
        );
    }
}
