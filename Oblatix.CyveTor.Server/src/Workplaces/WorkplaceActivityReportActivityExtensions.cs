/*
 * Looks up the "workplace" key in the activity's Other dictionary and returns the value's
 * ToString, or null when the key is absent or its value is null.
 */
namespace Oblatix.CyveTor.Server.Workplaces;

using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;


public static class WorkplaceActivityReportActivityExtensions
{
    public static string? GetWorkplace(this ActivityReportActivity activity) =>
        activity.Other.GetValueOrDefault("workplace")?.ToString();
}
