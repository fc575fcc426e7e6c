namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Tags;

/// <summary>
/// One tag row of the report; LabelsHours breaks it down by label.
/// </summary>
public class TagReportViewModelRow
{
    public string? Name { get; set; }
    public string? Color { get; set; }

    /// <summary>
    /// Value in hours.
    /// </summary>
    public double TotalHours { get; set; }

    /// <summary>
    /// Hours or percent value hours.
    /// </summary>
    public double[]? Hours { get; set; }

    public string? LastKey { get; set; }
    /// <summary>
    /// Marks the final row; LastKey goes with it.
    /// </summary>
    public bool IsLast { get; set; }
    public TagReportViewModelRowLabelHours[]? LabelsHours { get; set; }
}
