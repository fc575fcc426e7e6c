/*
 * Gives each report activity an id hashed from its name, notes, billable flag, and start and end
 * times.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class CalculatedActivityIdFactory
{
    private readonly HashSet<string> _activityIds = [];

    public string GenerateActivityId(ActivityReportActivity activity)
    {
        var id = HashHelper.GetHashAsBase64String($"{activity.Name};{activity.Notes};{activity.IsBillable};{activity.StartTime};{activity.EndTime}");
        // A later activity with the same content in this instance gets a random GUID instead.
        if (!_activityIds.Add(id))
        {
            id = Guid.NewGuid().ToString();
            _activityIds.Add(id);
        }
        return id;
    }
}
