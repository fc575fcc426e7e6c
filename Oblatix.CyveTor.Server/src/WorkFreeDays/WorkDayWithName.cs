namespace Oblatix.CyveTor.Server.WorkFreeDays;

using Settings;
using Shared.Helpers;

/// <summary>
/// Represents work day with name.
/// </summary>
/// <param name="Date">A work day date.</param>
/// <param name="Name">A work day name.</param>
public record WorkDayWithName(DateOnly Date, string Name)
{
    /// <inheritdoc cref="WorkDayWithName(DateOnly,string)"/>
    public static WorkDayWithName Create(DateTime date, string name)
    {
        // Only the date part is kept; any time of day in the argument is dropped.
        return new WorkDayWithName(date.ToDateOnly(), name);
    }

    /// <inheritdoc cref="WorkDayWithName(DateOnly,string)"/>
    public static WorkDayWithName Create(SpecialWorkDaySettings workFreeDay)
    {
        // Settings entries carry a DateOnly already, so no conversion is needed.
        return new WorkDayWithName(workFreeDay.Date, workFreeDay.Name);
    }
}
