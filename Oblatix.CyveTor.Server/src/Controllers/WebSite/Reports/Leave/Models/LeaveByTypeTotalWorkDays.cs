/*
 * Pairs a leave type with its summed work days.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveByTypeTotalWorkDays(LeaveTypeModel Type, decimal TotalWorkDays);
