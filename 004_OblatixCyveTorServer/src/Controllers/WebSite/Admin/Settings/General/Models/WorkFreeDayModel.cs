/*
 * Turns a named work-free date into a model whose DateTime is set to midnight of that date. A null
 * input returns null.
 */
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record WorkFreeDayModel(DateTime Date, string Name)
{
    public static WorkFreeDayModel? Create(WorkDayWithName? workFreeDay)
    {
        if (workFreeDay == null)
        {
            return null;
        }

        return new WorkFreeDayModel(workFreeDay.Date.ToDateTime(TimeOnly.MinValue), workFreeDay.Name);
    }
}
