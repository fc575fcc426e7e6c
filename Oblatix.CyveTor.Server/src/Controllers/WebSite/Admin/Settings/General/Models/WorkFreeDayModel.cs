/*
 * Turns a named work-free day into a model with a DateTime date and the same name.
 */
using System;
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General.Models;

public record WorkFreeDayModel(DateTime Date, string Name)
{
    public static WorkFreeDayModel Create(WorkDayWithName workFreeDay)
    {
        // A null day maps to a null model instead of throwing.
        if (workFreeDay == null)
        {
            return null;
        }

        // The date becomes a DateTime at midnight, taken from TimeOnly.MinValue.
        return new WorkFreeDayModel(
            workFreeDay.Date.ToDateTime(TimeOnly.MinValue),
            workFreeDay.Name);
    }
}
