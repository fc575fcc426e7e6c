/*
 * Ids each activity by a hash of its name, notes, billable flag and times. A hash this instance
 * already issued is replaced by a random GUID, so ids stay unique per instance.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class CalculatedActivityIdFactory
{
    private readonly HashSet<string> _activityIds = new();

    public string GenerateActivityId(ActivityReportActivity activity)
    {
        var hash = HashHelper.GetHashAsBase64String($"{activity.Name};{activity.Notes};{activity.IsBillable};{activity.StartTime};{activity.EndTime}");

        if (!_activityIds.Add(hash))
        {
            hash = Guid.NewGuid().ToString();
            _activityIds.Add(hash);
        }

        return hash;
    }
}
