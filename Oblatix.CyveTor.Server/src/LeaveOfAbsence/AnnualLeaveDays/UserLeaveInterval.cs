/*
 * One user's leave from From to To, taken as a day fraction.
 */
namespace Oblatix.CyveTor.Server.LeaveOfAbsence.AnnualLeaveDays;

public record UserLeaveInterval(int UserId, DateOnly From, DateOnly To, DayFractionType DayFractionType);
