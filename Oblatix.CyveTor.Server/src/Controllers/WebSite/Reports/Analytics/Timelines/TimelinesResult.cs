/*
 * Timeline report result: shift day start plus per-user details.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record TimelinesResult(int ShiftDayStart, UserDetailsViewModel[] Users);
