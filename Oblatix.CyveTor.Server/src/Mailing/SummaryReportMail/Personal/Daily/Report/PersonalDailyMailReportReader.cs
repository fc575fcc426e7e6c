/*
 * Collects the data for one user's daily summary mail and wraps it in a PersonalDailyMailReport.
 * GetAsync first loads the user's day work summaries over a widened window and returns null if
 * that query gives null, before any other reader is called. Otherwise it picks the latest earlier
 * day the user should have been at work. That day, or the previous period's start when there is
 * none, is the lower bound for the productivity and category times. Report categories come from
 * one app settings snapshot, which is also passed on to the report.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.Work;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;

namespace Oblatix.CyveTor.Server.Mailing.SummaryReportMail.Personal.Daily.Report;

public class PersonalDailyMailReportReader
{
    private readonly GlobalAppSettings _appSettings;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader;
    private readonly ProductivitySourceDataService _productivitySourceDataService;
    private readonly CategoriesSourceDataService _categoriesSourceDataService;

    public PersonalDailyMailReportReader(GlobalAppSettings appSettings, DayWorkSummaryReader dayWorkSummaryReader, DayWorkplaceSummaryReader dayWorkplaceSummaryReader, ProductivitySourceDataService productivitySourceDataService, CategoriesSourceDataService categoriesSourceDataService)
    {
        _appSettings = appSettings;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
        _productivitySourceDataService = productivitySourceDataService;
        _categoriesSourceDataService = categoriesSourceDataService;
    }

    public async Task<PersonalDailyMailReport?> GetAsync(
        int userId,
        DateOnly currentDate,
        Interval<DateOnly> currentPeriod,
        Interval<DateOnly> previousPeriod,
        CancellationToken cancellationToken = default)
    {
        // One snapshot is used for both the category list and the report, so both see the same
        // settings.
        IGlobalAppSettingsSnapshot snapshot = _appSettings.GetSnapshot();
        // The window runs from 30 days before the current period's start to 8 days after its end,
        // so a previous work day well before the period can still be found. The filter keeps only
        // days owned by this user.
        DayWorkSummaryQuery<int> dayWorkSummaryQuery = DayWorkSummaryQuery.GroupByUser(currentPeriod.Start.AddDays(-30), currentPeriod.End.AddDays(8)) with { Filter = t => t.OwnerId == userId };
        DayWorkSummary[]? dayWorkSummaries = await _dayWorkSummaryReader.GetSingleOrNullAsync(dayWorkSummaryQuery, cancellationToken).ConfigureAwait(false);

        if (dayWorkSummaries is null)
        {
            return null;
        }

        // This is the newest day strictly before currentDate with ShouldBeAtWork set. It is null
        // if no such day falls in the window.
        DateOnly? previousWorkDay = dayWorkSummaries.OrderByDescending(d => d.Date).FirstOrDefault(d => d.ShouldBeAtWork && d.Date < currentDate)?.Date;
        // Workplace summaries cover the previous period's start up to currentDate, not the
        // narrower range used for productivity and categories.
        DayWorkplaceSummary[] dayWorkplaceSummaries = await _dayWorkplaceSummaryReader.GetAsync(userId, previousPeriod.Start, currentDate, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        // Only this user's times are loaded. The range starts at the previous work day, so that
        // day and today can be compared.
        ProductivitySourceData productivitySourceData = await _productivitySourceDataService.GetAsync(previousWorkDay ?? previousPeriod.Start, currentDate, new[] { userId }, null, null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        ProductivityTypeName[] productivityTypeNames = ProductivityTypeNames.Get(productivitySourceData.Translation).ToArray();

        // This uses the same range and user as the productivity query, so category times line up
        // with productivity times.
        CategoriesSourceData categories = await _categoriesSourceDataService.GetAsync(previousWorkDay ?? previousPeriod.Start, currentDate, new[] { userId }, null, null, null, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Categories are sorted by name first, giving a base order before the ids are ranked by
        // time.
        CategoryModel[] snapshotCategories = snapshot.GetReportCategories(productivitySourceData.Translation).OrderBy(c => c.Name).Select(CategoryModel.Create).ToArray();
        // Category ids are reordered by their total time in the loaded category times, largest
        // first.
        int[] categoryIds = snapshotCategories.Select(c => c.Id).GetOrderByTotalTimeDescending(categories.Times).ToArray();

        PersonalDailyMailReport report = new PersonalDailyMailReport(currentDate, previousWorkDay, dayWorkSummaries, snapshot, productivitySourceData.Translation, categories.Times, snapshotCategories, categoryIds, productivitySourceData.Times, productivityTypeNames, dayWorkplaceSummaries);

        return report;
    }
}
