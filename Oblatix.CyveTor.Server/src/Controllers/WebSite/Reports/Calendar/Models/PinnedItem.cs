/*
 * Immutable record that holds the leave, user and date-info arrays together for the calendar view.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Calendar.Models;

public record PinnedItem(int UserId);
