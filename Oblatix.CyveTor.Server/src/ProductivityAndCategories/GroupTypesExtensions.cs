/*
 * Classifies report groups. A top group counts as a browser app only when its type is activity and
 * Browsers recognises its key. The shared set holds the activity and browserApp group types.
 */
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class GroupTypesExtensions
{
    public static bool IsBrowserApp(this TopGroup topGroup)
    {
        return topGroup.ReportGroupType == ReportGroupType.activity && Browsers.IsBrowser(topGroup.Key);
    }
    
    public static readonly IReadOnlySet<ReportGroupType> ReportGroupTypes =
        new HashSet<ReportGroupType> { ReportGroupType.activity, ReportGroupType.browserApp };
}
