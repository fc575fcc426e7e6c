/*
 * Serves the categories-by-time report. It loads source data for the requested users, range and
 * filters, then builds the category list from app settings sorted by name. It computes a chart
 * order from total time and groups the times into rows per period chosen by GroupByTime. The chart
 * order is returned as positions into the category array.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// Carries the id, name and color of a category to the UI.
/// </summary>
public record CategoryModel(int Id, string Name, string Color)
{
    public static CategoryModel Create(Category category) => new(category.Id, category.Name, category.Color);
}

[UiRequest(UiRequestAccess.CalculateAggregatesAndViewCalculatedAggregates)]
public record GetCategoriesByTimeRequest(
    DateOnly From,
    DateOnly To,
    string[] UserIds,
    int? TeamId,
    int GroupByTime,
    string? DaysOfWeek,
    string? HoursOfDay) : IRequest<GetCategoriesByTimeResponse>, ICategoriesRequest;

public record GetCategoriesByTimeResponse(
    CategoryModel[] Categories,
    int[] ChartCategoryDisplayOrder,
    CategoriesByTimeRowModel[] Rows);

public class GetCategoriesByTimeRequestHandler : IRequestHandler<GetCategoriesByTimeRequest,
    GetCategoriesByTimeResponse>
{
    private readonly CategoriesRequestSourceDataReader _sourceDataReader;
    private readonly GlobalAppSettings _appSettings;

    public GetCategoriesByTimeRequestHandler(
        CategoriesRequestSourceDataReader sourceDataReader,
        GlobalAppSettings appSettings)
    {
        _sourceDataReader = sourceDataReader;
        _appSettings = appSettings;
    }

    public async Task<GetCategoriesByTimeResponse> Handle(
        GetCategoriesByTimeRequest request, CancellationToken cancellationToken)
    {
        // Settings are read once and reused for both the category list and the first day of week.
        var appSettings = _appSettings.GetSnapshot();

        var sourceData = await _sourceDataReader.GetAsync(request, cancellationToken).ConfigureAwait(false);

        var categories =
            appSettings.GetReportCategories(sourceData.Translation).OrderBy(c => c.Name).ToArray();

        // These positions index into categories, so the name order above must match the order sent
        // in the response.
        var ordering =
            categories.Select(c => c.Id).GetOrderByTotalTimeDescending(sourceData.Times).ToArray();

        var rowFactory = new CategoriesByTimeRowFactory(categories);
        // If ParseDaysOfWeek returns null, null is passed instead of a day set.
        var rows = rowFactory.CreateCategoriesByTimeRows(sourceData.Times, request.From, request.To,
            (GroupByTime)request.GroupByTime,
            appSettings.GetGeneralFirstDayOfWeek(),
            AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet()).ToArray();

        var response = new GetCategoriesByTimeResponse(
            categories.Select(CategoryModel.Create).ToArray(),
            ordering,
            rows.Select(CategoriesByTimeRowModel.Create).ToArray());

        return response;
    }
}
