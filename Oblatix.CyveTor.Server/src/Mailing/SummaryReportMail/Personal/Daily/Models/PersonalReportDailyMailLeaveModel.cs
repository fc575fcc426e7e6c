/*
 * Maps an optional report leave entry onto the mail's leave record, copying just its name and
 * description.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models;

public record PersonalReportDailyMailLeaveModel(string Name, string Description)
{
    public static PersonalReportDailyMailLeaveModel? Create(PersonalReportLeave? model)
    {
        // A missing leave gives null rather than an empty record.
        return model is not null
            ? new PersonalReportDailyMailLeaveModel(model.Name, model.Description)
            : null;
    }
}
