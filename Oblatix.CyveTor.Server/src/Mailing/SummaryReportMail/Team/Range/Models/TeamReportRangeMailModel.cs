/*
 * Gathers everything the team range summary mail renders: the team name, translated texts, links,
 * counts of work and work-free days, and the range comparison. It also holds arrays of start/end
 * and work time violations, missing data, users on leave, top categories and upcoming leaves. The
 * work time violations reuse a model from the daily team report namespace, which is why that
 * namespace is imported.
 */
using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Daily.Report.Models;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Team.Range.Models;

public record TeamReportRangeMailModel(string TeamName,
                                       TeamReportRangeMailTranslationsModel Translations,
                                       TeamReportRangeMailUrlsModel Urls,
                                       int NoOfWorkDays,
                                       int NoOfWorkFreeDays,
                                       TeamReportMailRangeComparisonModel RangeComparison,
                                       TeamReportRangeStartEndViolationModel[] StartEndViolations,
                                       TeamReportDailyUserWorkTimeViolationModel[] WorkTimeViolations,
                                       TeamReportRangeMailMissingDataModel[] MissingData,
                                       TeamReportRangeMailUserOnLeaveModel[] UsersOnLeave,
                                       TeamReportRangeMailTopCategoryModel[] TopCategories,
                                       TeamReportRangeMailUpcomingLeaveModel[] UpcomingLeaves);
