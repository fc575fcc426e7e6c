/*
 * Holds an error message together with its related URL.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record GetActivitiesError(string Message, string Url);
