/*
 * Builds a settable view model for the usage report from a reporting GroupReportResult. It copies
 * the key, name, color, icon hash and hours, and tags the row with the group type. The
 * parameterless constructor leaves every property at its default.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Usage
{
    using Oblatix.CyveTor.Shared.Reporting;
    using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

    public class GroupReportViewModel
    {
        public int DisplayKeyId { get; set; }
        public string DisplayKey { get; set; }
        public string DisplayName { get; set; }
        public string Color { get; set; }

        public double TotalHours { get; set; }
        public double HourPercentage { get; set; }

        public string IconHash { get; set; }

        public ReportGroupType GroupType { get; set; }

        public GroupReportViewModel()
        {
        }

        public GroupReportViewModel(GroupReportResult result, ReportGroupType groupType, double? totalHours = null)
        {
            DisplayKeyId = result.CommonId;
            DisplayKey = result.Key;
            DisplayName = result.Name;
            Color = result.Color;

            IconHash = result.IconHash;

            TotalHours = result.TotalHours;
            // When a total is passed, the share is recomputed as a fraction: 3 hours against a
            // total of 12 gives 0.25. A total of zero gives Infinity or NaN rather than an
            // exception. Without a total, the result's own percentage is kept.
            HourPercentage = totalHours != null ? result.TotalHours / totalHours.Value : result.HourPercentage;
            GroupType = groupType;
        }
    }
}
