/*
 * Mail-side copy of a report leave entry that keeps only its name and description.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportMailLeaveModel(
    string Name,
    string Description)
{
    /// <summary>
    /// A null leave stays null rather than becoming an empty record.
    /// </summary>
    public static PersonalReportMailLeaveModel? Create(PersonalReportLeave? model) => 
        model is not null
            ? new PersonalReportMailLeaveModel(model.Name, model.Description)
            : null;
}
