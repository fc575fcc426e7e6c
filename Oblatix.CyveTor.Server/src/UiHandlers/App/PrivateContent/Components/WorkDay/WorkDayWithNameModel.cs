/*
 * Copies a work-free day's date and name into a UI record, and returns null for null input instead
 * of throwing.
 */
using Oblatix.CyveTor.Server.WorkFreeDays;
using System;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

public record WorkDayWithNameModel(DateOnly Date, string Name)
{
    public static WorkDayWithNameModel? Create(WorkDayWithName? workFreeDay)
    {
        return workFreeDay != null
            ? new WorkDayWithNameModel(workFreeDay.Date, workFreeDay.Name)
            : null;
    }
}
