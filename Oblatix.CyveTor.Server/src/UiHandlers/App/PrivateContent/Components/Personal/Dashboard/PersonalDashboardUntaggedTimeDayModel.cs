/*
 * Builds one dashboard untagged-time row from a day work summary, carrying its date, computer
 * usage, untagged active time and a day-type label.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardUntaggedTimeDayModel(
    DateOnly Date,
    TimeSpanSeconds ComputerUsageDayDuration,
    TimeSpanSeconds UntaggedActiveTime,
    DayWorkTypeInfoViewModel DayType)
{
    public static PersonalDashboardUntaggedTimeDayModel Create(DayWorkSummary ds)
    {
        // Classifies the day from its work-free, additional-work-day and weekend flags before
        // converting that type and name for the view.
        var day = DayWorkTypeInfoModel.CreateFromSingleDay(ds.WorkFreeDay, ds.AdditionalWorkDay, ds.IsWeekend);
        var model = new PersonalDashboardUntaggedTimeDayModel(
            ds.Date,
            ds.ComputerUsageDayDuration,
            ds.UntaggedTime,
            new DayWorkTypeInfoViewModel(day.Type.ToDayWorkTypeModel(), day.Name));
        return model;
    }
}
