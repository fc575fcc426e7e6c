/*
 * Per-label breakdown inside a tag report row: each label carries hours arrays and their
 * percentage forms, plus totals in both forms.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

public class TagReportViewModelRowLabelHours
{
    public string? Name { get; set; }
    public string? Key { get; set; }
    public double[]? HoursPercent { get; set; }

    /// <summary>
    /// Value in hours.
    /// </summary>
    public double[]? Hours { get; set; }
    public double TotalHoursPercent { get; set; }
    public double TotalHours { get; set; }
}
