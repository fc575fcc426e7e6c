/*
 * Converts an attendance-report day-type model into a UI view model by mapping its day-type enum
 * case by case and copying the name unchanged.
 */
using System;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Attendance;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;


public record DayWorkTypeInfoViewModel(DayWorkTypeEnumModel Type, string Name)
{
    public static DayWorkTypeInfoViewModel CreateFromModel(DayWorkTypeInfoModel model)
    {
        return new(model.Type.ToDayWorkTypeModel(), model.Name);
    }
}

public static class DayWorkTypeUiHandlersExtensions
{
    public static DayWorkTypeEnumModel ToDayWorkTypeModel(this DayWorkType dayWorkType)
    {
        DayWorkTypeEnumModel workDayType;
        switch (dayWorkType)
        {
            case DayWorkType.WorkDay:
                workDayType = DayWorkTypeEnumModel.WorkDay;
                break;
            case DayWorkType.WorkFreeDay:
                workDayType = DayWorkTypeEnumModel.WorkFreeDay;
                break;
            case DayWorkType.Weekend:
                workDayType = DayWorkTypeEnumModel.Weekend;
                break;
            default:
                // Any DayWorkType value outside the three handled members throws instead of
                // falling back to a default, so a new enum member needs its own case here.
                throw new ArgumentOutOfRangeException(nameof(dayWorkType), dayWorkType, null);
        }

        return workDayType;
    }
}
