/*
 * Groups the fixed display texts for a team range summary mail: section titles, column labels and
 * the messages shown when a section has no entries.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

/// <summary>
/// As a positional record, every text must be passed to the constructor in this order, and two
/// instances are equal when all their strings are equal.
/// </summary>
public record TeamReportRangeMailTranslationsModel(
    string CurrentRangeTitle,
    string PreviousRangeTitle,
    string UpcomingLeavesTitle,
    string NoUpcommingLeaveText,
    string NoCategoriesText,
    string Top3CategoriesTitle,
    string WorkTimeViolationsTitle,
    string StartEndViolationsTitle,
    string LateArrivalText,
    string EarlyLeaveText,
    string UserText,
    string ActualWorkTimeText,
    string ExpectedWorkTimeText,
    string DifferenceText,
    string OnLeaveText,
    string MissingDataTitle,
    string WorkStatusTitle,
    string Top3ProductiveTitle,
    string NoLeaveOrMissingDataText,
    string NoWorkViolationsText,
    string NoStartEndTimeViolations,
    string ViewMoreText,
    string OvertimeTitle,
    string WorkDaysText,
    string WorkFreeDaysText,
    string WorkingDaysText,
    string NoMissingDataText,
    string NoLeavesText);
