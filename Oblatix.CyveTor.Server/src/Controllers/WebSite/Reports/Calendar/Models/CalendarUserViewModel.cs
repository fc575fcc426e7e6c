namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

/// <summary>
/// Positional record, so two instances with equal user ID, names and pinned flag compare equal.
/// </summary>
public record CalendarUserViewModel(int UserId, string Name, string Username, bool Pinned);
