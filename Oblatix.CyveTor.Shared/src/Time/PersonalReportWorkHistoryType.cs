namespace Oblatix.CyveTor.Shared.Time;

/// <summary>The status of a day in a person's work history.</summary>
public enum PersonalReportWorkHistoryType
{
    Unknown,
    NoStatus,
    Leave,
    NotInsideFirstActiveTime,
    ExpectedWorktimeAchieved,
    ExpectedWorktimeNotAchieved,
}
