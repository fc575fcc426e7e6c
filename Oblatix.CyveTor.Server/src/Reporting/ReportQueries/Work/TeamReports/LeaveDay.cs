/*
 * Pairs a leave type with the fraction of the day it covers.
 */
using Oblatix.CyveTor.Server.LeaveOfAbsence;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.TeamReports;

[PublicAPI]
public record LeaveDay(LeaveType LeaveType, DayFractionType DayFractionType);
