/*
 * Builds one user's personal productivity and categories report by collecting that user's day work
 * summaries, productivity and category time data, the category list and the user's report
 * settings, then packing them into one report record. If no day work summary is found, it returns
 * null before any other source is queried. Productivity and category data are fetched over the
 * same window, so a single fetch covers both the previous and the current period. The productivity
 * data's translation also supplies the productivity type names and the category list.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Intervals;
using Oblatix.CyveTor.Shared.Profiling;

namespace Oblatix.CyveTor.Server.Reporting.ReportQueries.Work.PersonalReports;

public class PersonalProductivityAndCategoriesReportReader
{
    private readonly GlobalAppSettings _appSettings;
    private readonly DayWorkSummaryReader _dayWorkSummaryReader;
    private readonly ProductivitySourceDataService _productivitySourceDataService;
    private readonly CategoriesSourceDataService _categoriesSourceDataService;
    private readonly PersonalReportSettingsReader _personalReportSettingsReader;

    public PersonalProductivityAndCategoriesReportReader(
        GlobalAppSettings appSettings,
        DayWorkSummaryReader dayWorkSummaryReader,
        ProductivitySourceDataService productivitySourceDataService,
        CategoriesSourceDataService categoriesSourceDataService,
        PersonalReportSettingsReader personalReportSettingsReader)
    {
        _appSettings = appSettings;
        _dayWorkSummaryReader = dayWorkSummaryReader;
        _productivitySourceDataService = productivitySourceDataService;
        _categoriesSourceDataService = categoriesSourceDataService;
        _personalReportSettingsReader = personalReportSettingsReader;
    }

    public async Task<PersonalProductivityAndCategoriesReport?> GetAsync(
        int userId,
        DateOnly currentDate,
        Interval<DateOnly> currentRange,
        Interval<DateOnly> previousRange,
        Interval<DateOnly> dayWorkSummaryRange,
        CancellationToken cancellationToken = default)
    {
        // The profiler scope is disposed when the method exits, including on the early null
        // return.
        using var profilerTask = Profiler.Task(nameof(PersonalProductivityAndCategoriesReportReader) + "." + nameof(GetAsync));
        
        // Settings are read once as a snapshot, which is used later to build the report
        // categories.
        var snapshot = _appSettings.GetSnapshot();

        // The with-expression keeps the grouped-by-user query but narrows its filter to rows owned
        // by userId, so the single result looked up belongs only to this user.
        var dayWorkSummaryQuery = DayWorkSummaryQuery.GroupByUser(dayWorkSummaryRange.Start, dayWorkSummaryRange.End) with
        {
            Filter = t => t.OwnerId == userId
        };
        var dayWorkSummaries = await _dayWorkSummaryReader.GetSingleOrNullAsync(dayWorkSummaryQuery, cancellationToken)
            .ConfigureAwait(false);
        // Without a day summary there is no report, so the caller gets null and the remaining
        // queries are skipped.
        if (dayWorkSummaries == null)
            return null;

        // The window runs from previousRange.Start to currentDate, not to currentRange.End. For
        // example, a previous range of 1–31 March and a current date of 15 April fetch 1 March to
        // 15 April.
        var productivitySourceData = await _productivitySourceDataService.GetAsync(previousRange.Start, currentDate, userIds: [userId], cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        
        var productivityTypeNames = ProductivityTypeNames.Get(productivitySourceData.Translation).ToArray();
        
        var categoriesSourceData = await _categoriesSourceDataService.GetAsync(previousRange.Start, currentDate, userIds: [userId], cancellationToken: cancellationToken)
            .ConfigureAwait(false);

        // Categories are sorted by name for listing, and the chart order is derived separately
        // below.
        var categories = snapshot.GetReportCategories(productivitySourceData.Translation)
            .OrderBy(c => c.Name)
            .Select(CategoryModel.Create)
            .ToArray();

        // This holds the same category ids, ranked by their total time in the category data,
        // largest first.
        var chartCategoryDisplayOrder = categories
            .Select(c => c.Id)
            .GetOrderByTotalTimeDescending(categoriesSourceData.Times)
            .ToArray();

        var personalReportSettings = await _personalReportSettingsReader.GetAsync(userId, cancellationToken)
            .ConfigureAwait(false);

        return new PersonalProductivityAndCategoriesReport(
            currentDate,
            currentRange,
            previousRange,
            dayWorkSummaries,
            productivitySourceData.Translation,
            categoriesSourceData.Times,
            categories,
            chartCategoryDisplayOrder,
            productivitySourceData.Times,
            productivityTypeNames,
            personalReportSettings);
    }
}
