namespace Oblatix.CyveTor.Shared.Reporting.ActivityReport.ActivityReader;

public enum EnumerateActivitiesOrderField
{
    StartTime,
    EndTime,

    Start = StartTime,
    End = EndTime,
}

public enum EnumerateActivitiesOrderDirection
{
    Ascending,
    Descending,

    Asc = Ascending,
    Desc = Descending,
}

/// <summary>
/// Order in which activities are read: by start or end time, ascending or descending.
/// </summary>
public record EnumerateActivitiesOrder(EnumerateActivitiesOrderField Field, EnumerateActivitiesOrderDirection Direction);
