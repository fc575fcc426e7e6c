namespace Oblatix.CyveTor.Server.LeaveOfAbsence;

/// <summary>
/// How much of each day a leave takes. FullDay is the default (a stored null means full day).
/// </summary>
public enum DayFractionType
{
    FullDay = 0,
    HalfDay = 1,
}
