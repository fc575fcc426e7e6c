namespace Oblatix.CyveTor.Shared.Intervals;

public enum PersonalReportWorkHistoryPeriodEnum
{
    Week,
    Month,
}
