/*
 * Copies a named work-free day's date and name into a dashboard record. A null input returns null
 * instead of throwing.
 */
using Oblatix.CyveTor.Server.WorkFreeDays;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record WorkFreeDayModel(DateOnly? Date, string Name)
{
    public static WorkFreeDayModel? Create(WorkDayWithName workFreeDay)
        => workFreeDay is null ? default : new(
            Date: workFreeDay.Date,
            Name: workFreeDay.Name);
}
