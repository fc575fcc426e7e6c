/*
 * Carries one leave chart entry: the leave type, the day fraction, the usernames sharing it, and
 * an optional leave id that defaults to null.
 */
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Leave;

public record PersonalLeaveChartLeaveTypeWithUsernames(LeaveChartLeaveTypeModel Type, DayFractionTypeModel DayFractionType, string[] Usernames, int? LeaveId = null);
