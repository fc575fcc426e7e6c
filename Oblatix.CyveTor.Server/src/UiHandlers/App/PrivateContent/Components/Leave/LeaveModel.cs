/*
 * Defines the UI shape of a leave entry and the mapping into it from the server's leave-with-user
 * model. Create copies each field, converting dates to DateOnly and enums to their UI counterparts
 * through extension methods. LeaveApprovalStatusModelExtensions supplies the approval-status
 * conversion for both nullable and plain values.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

/// <summary>
/// NoOfWorkingDays falls back to 0 when a caller leaves it out, but Create always sets it from the
/// source.
/// </summary>
public record LeaveModel(
    int Id,
    LeaveUserModel User,
    LeaveTypeModel LeaveType,
    DateOnly From,
    DateOnly To,
    LeaveApprovalStatusModel? Approved,
    DayFractionTypeModel DayFractionType,
    int? ApproverId,
    string? ApproverDisplayName,
    string Timestamp,
    LeaveOperationModel[] AllowedOperations,
    decimal NoOfWorkingDays = 0)
{
    public static LeaveModel Create(LeaveWithUserAndDateTimeModel leave)
    {
        return new LeaveModel(
            Id: leave.Id,
            User: LeaveUserModel.Create(leave.User),
            LeaveType: LeaveTypeModel.Create(leave.LeaveType),
            From: leave.From.ToDateOnly(),
            To: leave.To.ToDateOnly(),
            Approved: leave.Approved.ToLeaveApprovalStatusModel(),
            DayFractionType: leave.DayFractionType.ToDayFractionTypeModel(),
            ApproverId: leave.ApproverId,
            ApproverDisplayName: leave.ApproverDisplayName,
            Timestamp: leave.Timestamp, 
            AllowedOperations: leave.AllowedOperations.Select(o => o.ToLeaveOperationModel()).ToArray(),
            NoOfWorkingDays: leave.NoOfWorkingDays);
    }
}

public static class LeaveApprovalStatusModelExtensions
{
    public static LeaveApprovalStatusModel? ToLeaveApprovalStatusModel(this Server.LeaveOfAbsence.LeaveApprovalStatus? leaveApprovalStatus)
    {
        // A missing approval status stays null rather than mapping to a default value.
        if (leaveApprovalStatus is null)
        {
            return null;
        }

        return leaveApprovalStatus.Value.ToLeaveApprovalStatusModel();
    }

    public static LeaveApprovalStatusModel ToLeaveApprovalStatusModel(this Server.LeaveOfAbsence.LeaveApprovalStatus leaveApprovalStatus)
    {
        // Each of the four known statuses maps to the model value of the same name; for example,
        // Pending becomes LeaveApprovalStatusModel.Pending. Any other value, such as an undefined
        // integer cast to the enum, throws ArgumentOutOfRangeException.
        return leaveApprovalStatus switch
        {
            Server.LeaveOfAbsence.LeaveApprovalStatus.Pending => LeaveApprovalStatusModel.Pending,
            Server.LeaveOfAbsence.LeaveApprovalStatus.Approved => LeaveApprovalStatusModel.Approved,
            Server.LeaveOfAbsence.LeaveApprovalStatus.NotRequired => LeaveApprovalStatusModel.NotRequired,
            Server.LeaveOfAbsence.LeaveApprovalStatus.DeleteRequested => LeaveApprovalStatusModel.DeleteRequested,
            _ => throw new ArgumentOutOfRangeException(nameof(leaveApprovalStatus), leaveApprovalStatus, null),
        };
    }
}
