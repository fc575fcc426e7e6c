/*
 * Carries one top category's name, color and usage percentage, all as plain strings.
 */
namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.SingleUser.Daily;

public record PersonalReportMailDayTopCategoryModel(
    string Name,
    string Color,
    string UsagePercentage);
