namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.Sql;

public enum ActivityField
{
    StartTime,
    EndTime,

    Start = StartTime,
    End = EndTime,
}

/// <summary>
/// Which end of a report the first-activity query starts from: the earliest start, or the latest
/// end.
/// </summary>
public enum ActivityOrder
{
    Asc,
    Desc,

    StartLocTime = Asc,
    EndLocTime = Desc,
}

/// <summary>
/// The first activity by start time, or the last by end time.
/// </summary>
public record FirstActivityOrder(ActivityField Field)
{
    public static readonly FirstActivityOrder First = new(ActivityField.StartTime);
    public static readonly FirstActivityOrder Last = new(ActivityField.EndTime);
}

/// <summary>
/// The first or last activity of a report, optionally only active ones.
/// </summary>
public record ActivityQuery(bool OnlyActive, ActivityOrder Order);
