namespace Oblatix.CyveTor.Shared.Display;

/// <summary>
/// The clock shown: 12 or 24 hours. The callers use several names for each value.
/// </summary>
public enum DisplayHourFormat
{
    NotSet = 0,

    Hours12 = 12,
    Twelve = Hours12,

    Hours24 = 24,
    TwentyFour = Hours24,
    Hour24 = Hours24,
    HH24 = Hours24,
    H24 = Hours24,
    _24 = Hours24,
}
