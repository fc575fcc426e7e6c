namespace Oblatix.CyveTor.Shared.Reporting.ReportQueries;

/// <summary>
/// How a tag report uses a tag label (for example billable): all time, only time with the label,
/// or only time without it. Stored and sent as the number.
/// </summary>
public enum TagLabelFilterType
{
    All = 0,
    WithLabel = 1,
    WithoutLabel = 2,
}
