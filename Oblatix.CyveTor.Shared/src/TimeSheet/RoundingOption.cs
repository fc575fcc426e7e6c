namespace Oblatix.CyveTor.Shared.TimeSheet;

/// <summary>
/// How timesheet totals are rounded to the rounding accuracy. Auto rounds to the nearest step.
/// </summary>
public enum RoundingOption
{
    Nearest = 0,
    Up = 1,
    Down = 2,

    Auto = Nearest,
}
