/*
 * Copies the at-work, on-leave and missing-data day counts of a current and a previous range into
 * mail records, so the template can show them side by side. Each range goes through
 * PersonalReportWorkStatusSingleModel.Create, a field-by-field copy with no conversion.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportWorkStatusModel(
    PersonalReportWorkStatusSingleModel CurrentRangeWorkStatus,
	PersonalReportWorkStatusSingleModel PreviousRangeWorkStatus
)
{
    /// <summary>
    /// Argument order matters: the first range fills CurrentRangeWorkStatus and the second fills
    /// PreviousRangeWorkStatus.
    /// </summary>
    public static PersonalReportWorkStatusModel Create(PersonalReportWorkStatusSingle currentRangeWorkStatus, PersonalReportWorkStatusSingle previousRangeWorkStatus)
    {
        return new PersonalReportWorkStatusModel(
            PersonalReportWorkStatusSingleModel.Create(currentRangeWorkStatus),
            PersonalReportWorkStatusSingleModel.Create(previousRangeWorkStatus)
        );
    }
}

public record PersonalReportWorkStatusSingleModel(
    int AtWorkDays,
    int OnLeaveDays,
    int MissingDataDays
)
{
    public static PersonalReportWorkStatusSingleModel Create(PersonalReportWorkStatusSingle workStatus)
    {
        return new PersonalReportWorkStatusSingleModel(workStatus.AtWorkDays, workStatus.OnLeaveDays, workStatus.MissingDataDays);
    }
}
