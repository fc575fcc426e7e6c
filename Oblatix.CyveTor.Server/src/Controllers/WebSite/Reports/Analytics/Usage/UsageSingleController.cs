/*
 * Serves an authorized GET endpoint that returns, as a title, the comma-joined names of the groups
 * that the report database finds common to the given group keys.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage;

[Route("ui-api/analytics/usageSingle")]
public class UsageSingleController : Controller
{
    private readonly IActivityReportDatabase _activityReportDatabase;

    public UsageSingleController(IActivityReportDatabase activityReportDatabase)
    {
        _activityReportDatabase = activityReportDatabase;
    }

    [Authorize]
    [HttpGet]
    [Route("getTitle")]
    public async Task<GroupInfo> GetTitle(int type, string groupKeys)
    {
        // groupKeys is split on commas and each key is URL-decoded, and type is cast to
        // ReportGroupType. The query runs with CancellationToken.None, so it is not cancelled if
        // the request is aborted.
        var result = new GroupInfo
        {
            Title = string.Join(",", (await _activityReportDatabase.GetCommonGroupsAsync((ReportGroupType)type, groupKeys.Split(',').Select(QueryStringHelper.UrlDecode).ToArray(), CancellationToken.None)).Select(k => k.Name))
        };

        return result;
    }
}
