namespace Oblatix.CyveTor.Shared;

public static class DaysOfWeek
{
    /// <summary>All seven days, Sunday first (a new array each time).</summary>
    public static DayOfWeek[] All => Enum.GetValues<DayOfWeek>();
}
