/*
 * Holds the leaves listed for approval in the report view.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeavesViewModel(LeaveModel[] ApprovalLeaves);
