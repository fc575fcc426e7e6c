/*
 * Groups the report group types used by productivity and categories, and tells whether a top group
 * is a browser application.
 */
using System.Collections.Generic;
using Oblatix.CyveTor.Shared.Reporting;
using Oblatix.CyveTor.Shared.Reporting.ActivityReport;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class GroupTypesExtensions
{
    public static readonly IReadOnlySet<ReportGroupType> ReportGroupTypes = new HashSet<ReportGroupType>
    {
        ReportGroupType.APPLICATION,
        ReportGroupType.WEBSITE
    };

    /// <summary>
    /// Returns true only for APPLICATION groups whose Key Browsers.IsBrowser accepts. WEBSITE
    /// groups always give false.
    /// </summary>
    public static bool IsBrowserApp(this TopGroup topGroup)
    {
        return topGroup.ReportGroupType == ReportGroupType.APPLICATION && Browsers.IsBrowser(topGroup.Key);
    }
}
