/*
 * Pairs one calendar date with its work-type information for a single day in the calendar chart.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.WorkDay;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public record CalendarChartDayInfoModel(DateOnly Date, DayWorkTypeInfoViewModel DayType);
