/*
 * Carries weekly and monthly overtime balances for today, each held as a TimeSpanSeconds value.
 */
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

public record PersonalDashboardTodayOvertimeBalanceModel(
    TimeSpanSeconds WeeklyOvertimeBalance,
    TimeSpanSeconds MonthlyOvertimeBalance
);
