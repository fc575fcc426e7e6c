/*
 * Exposes the top-groups usage report as an authorized GET endpoint. It parses the query-string
 * group types, days of week and hours of day, then hands everything to TopGroupsReportService.
 */
using Oblatix.CyveTor.Shared.Reporting;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

[Route("ui-api/analytics/usageAll")]
public class UsageAllController : Controller
{
    private readonly TopGroupsReportService _topGroupsReportService;

    public UsageAllController(TopGroupsReportService topGroupsReportService)
    {
        _topGroupsReportService = topGroupsReportService;
    }

    [Authorize]
    [HttpGet("")]
    public async Task<GroupReportViewModel[]> Get(string types, DateOnly? from, DateOnly? to, int? teamId,
        string[] userIds, int maxResultCount, string? daysOfWeek, string? hoursOfDay, int startAt, string? filter,
        CancellationToken cancellationToken)
    {
        // types is a comma-separated list of numbers, such as "1,3" giving two group types. Each
        // value is parsed as an int and narrowed to byte before the enum cast. A non-numeric or
        // empty entry makes int.Parse throw.
        var groupTypes = types.Split(",").Select(x => (ReportGroupType)(byte)int.Parse(x)).ToArray();
        var result =
            await _topGroupsReportService.GetReportAsync(groupTypes, teamId, userIds, from, to,
                AnalyticsService.ParseDaysOfWeek(daysOfWeek), AnalyticsService.ParseHoursOfDay(hoursOfDay), startAt,
                maxResultCount, filter!, cancellationToken);

        return result;
    }
}
