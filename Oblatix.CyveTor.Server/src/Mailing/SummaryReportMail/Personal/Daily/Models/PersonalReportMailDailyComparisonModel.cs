using Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;
using static Oblatix.CyveTor.Server.Mailing.SummaryReportMail.MailValuesComparisonHelper;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Models
{
    /// <summary>
    /// Defines the comparison data between today and previous work day for various daily metrics.
    /// </summary>
    /// <param name="OvertimeTitle">Title for overtime comparison.</param>
    /// <param name="TimeAtWorkTitle">Title for time at work comparison.</param>
    /// <param name="ActiveTimeTitle">Title for active time at work comparison.</param>
    /// <param name="StartedTitle">Title for started time comparison.</param>
    /// <param name="EndedTitle">Title for ended time comparison.</param>
    /// <param name="MostProductiveTitle">Title for most productive time at work comparison.</param>
    /// <param name="WorkplaceTitle">Title for workplace time at work comparison.</param>
    /// <param name="IsProductivityDefined">Does the user have productivity defined at all?</param>
    /// <param name="IsWorkplaceDefined">Does the user have workplace defined at all?</param>
    /// <param name="Today">Data for today.</param>
    /// <param name="PreviousWorkDay">Data for previous work day</param>
    /// <param name="CurrentOvertimeComparison">Defines if all values are null or equal.</param>
    /// <param name="CurrentTimeAtWorkComparison">Defines if all values are null or equal.</param>
    /// <param name="CurrentActiveTimeComparison">Defines if all values are null or equal.</param>
    /// <param name="CurrentStartedComparison">Defines if all values are null or equal.</param>
    /// <param name="CurrentEndedComparison">Defines if all values are null or equal.</param>
    /// <param name="CurrentWorkPlaceComparison">Defines if all values are null or equal.</param>
    public record PersonalReportMailDailyComparisonModel(
        string OvertimeTitle,
        string TimeAtWorkTitle,
        string ActiveTimeTitle,
        string StartedTitle,
        string EndedTitle,
        string MostProductiveTitle,
        string WorkplaceTitle,
        bool IsProductivityDefined,
        bool IsWorkplaceDefined,
        PersonalReportDailyDayComparisonMailModel? Today,
        PersonalReportDailyDayComparisonMailModel? PreviousWorkDay,
        ComparisonResult CurrentOvertimeComparison,
        ComparisonResult CurrentTimeAtWorkComparison,
        ComparisonResult CurrentActiveTimeComparison,
        ComparisonResult CurrentStartedComparison,
        ComparisonResult CurrentEndedComparison,
        ComparisonResult CurrentWorkPlaceComparison)
    {
        /// <summary>
        /// Creates an instance of <see cref="PersonalReportMailDailyComparisonModel"/> based on the provided daily comparison data.
        /// </summary>
        /// <param name="dayComparison">The daily comparison data including today's data and previous work day's data.</param>
        /// <param name="snapshot">The snapshot that provides settings of user or admin for the current date for the email report.</param>
        /// <param name="isWorkplaceDefined">Does the user have workplace defined at all?</param>
        /// <param name="isProductivityDefined">Does the user have productivity defined at all?</param>
        /// <param name="translation">The translation provider.</param>
        /// <returns>A new instance of <see cref="PersonalReportMailDailyComparisonModel"/> with calculated values.</returns>
        public static PersonalReportMailDailyComparisonModel Create(
            PersonalReportDailyComparison dayComparison,
            IGlobalAppSettingsSnapshot snapshot,
            bool isWorkplaceDefined,
            bool isProductivityDefined,
            ITranslation translation)
        {
            // Both day models are built even when a day's data is null; each comparison gets null
            // for a missing side through the null-conditional access, so a missing day never
            // throws here. CompareValues decides how null and equal values are reported. The
            // workplace comparison compares RemotePercentage, not a workplace title or time, so
            // CurrentWorkPlaceComparison reflects the change in remote share between the two days.
            // Argument order must follow the record's positional parameters exactly: the seven
            // titles come first, then productivity before workplace (note the method takes
            // workplace first), then today before the previous work day, and the comparisons in
            // the same order as the title parameters, skipping most productive, which has a title
            // but no comparison. Swapping two same-typed arguments compiles silently.
            return new PersonalReportMailDailyComparisonModel(
                translation.Translate("summaryReportMail.overtime"),
                translation.Translate("summaryReportMail.timeAtWork"),
                translation.Translate("summaryReportMail.activeTime"),
                translation.Translate("summaryReportMail.started"),
                translation.Translate("summaryReportMail.ended"),
                translation.Translate("summaryReportMail.mostProductive"),
                translation.Translate("summaryReportMail.workplace"),
                isProductivityDefined,
                isWorkplaceDefined,
                PersonalReportDailyDayComparisonMailModel.Create(dayComparison.Today, snapshot, translation),
                PersonalReportDailyDayComparisonMailModel.Create(dayComparison.PreviousWorkDay, snapshot, translation),
                CompareValues(dayComparison.Today?.Overtime, dayComparison.PreviousWorkDay?.Overtime),
                CompareValues(dayComparison.Today?.TimeAtWork, dayComparison.PreviousWorkDay?.TimeAtWork),
                CompareValues(dayComparison.Today?.ActiveTime, dayComparison.PreviousWorkDay?.ActiveTime),
                CompareValues(dayComparison.Today?.Started, dayComparison.PreviousWorkDay?.Started),
                CompareValues(dayComparison.Today?.Ended, dayComparison.PreviousWorkDay?.Ended),
                CompareValues(dayComparison.Today?.RemotePercentage, dayComparison.PreviousWorkDay?.RemotePercentage));
        }
    }
}
