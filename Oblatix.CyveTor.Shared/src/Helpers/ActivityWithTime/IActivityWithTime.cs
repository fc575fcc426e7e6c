namespace Oblatix.CyveTor.Shared.Helpers.ActivityWithTime;

/// <summary>An activity with a time span that can be copied to make pieces of it.</summary>
public interface IActivityWithTime<T> where T : IActivityWithTime<T>
{
    bool IsActive { get; }
    DateTimeOffset StartTime { get; set; }
    DateTimeOffset EndTime { get; set; }
    T Clone();
}

public enum ActivityWithTimeOrder
{
    Ascending,
    Descending,
}
