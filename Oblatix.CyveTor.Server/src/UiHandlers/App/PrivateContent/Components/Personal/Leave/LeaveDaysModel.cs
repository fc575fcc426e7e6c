/*
 * Pairs a leave type with a work-day total. Create converts a LeaveByTypeTotalWorkDays by mapping
 * its Type through the aliased Components.Leave LeaveTypeModel and copying TotalWorkDays as is.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;
using System;
using LeaveTypeModel = Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave.LeaveTypeModel;


namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record LeaveDaysModel(LeaveTypeModel LeaveType, decimal WorkDays)
{
	public static LeaveDaysModel Create(LeaveByTypeTotalWorkDays leaveByType)
	{
		return new LeaveDaysModel(LeaveTypeModel.Create(leaveByType.Type), leaveByType.TotalWorkDays);
	}
}
