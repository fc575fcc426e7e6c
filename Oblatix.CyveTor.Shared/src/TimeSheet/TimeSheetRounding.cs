namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// Rounding of timesheet cells: off, or to a step of AccuracySeconds in the given direction.
/// NeverRoundToZero keeps a cell with some time at one step at least.
/// </summary>
public readonly record struct TimeSheetRounding(bool Enabled, int AccuracySeconds, RoundingOption Type, bool NeverRoundToZero)
{
    public int Round(int seconds)
    {
        if (!Enabled || AccuracySeconds <= 0 || seconds <= 0)
            return seconds;

        var steps = (double)seconds / AccuracySeconds;
        var rounded = Type switch
        {
            RoundingOption.Up => (int)Math.Ceiling(steps),
            RoundingOption.Down => (int)Math.Floor(steps),
            _ => (int)Math.Round(steps, MidpointRounding.AwayFromZero),
        };

        if (rounded == 0 && NeverRoundToZero)
            rounded = 1;

        return rounded * AccuracySeconds;
    }
}
