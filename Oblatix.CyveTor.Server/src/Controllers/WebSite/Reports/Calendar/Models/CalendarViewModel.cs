/*
 * Immutable record holding one calendar user's id, name, username and pinned flag.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

public record CalendarViewModel(
    CalendarLeaveViewModel[] Leaves,
    CalendarUserViewModel[] Users,
    CalendarDateInfo[] DateInfoItems);
