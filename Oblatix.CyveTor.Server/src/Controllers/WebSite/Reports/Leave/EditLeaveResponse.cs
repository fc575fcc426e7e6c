/*
 * Carries an edit-leave outcome back to the caller in one value.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave
{
	public record EditLeaveResponse(EditLeaveResult EditLeaveResult);
}
