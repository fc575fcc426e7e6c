/*
 * Bundles every part of the categories report sent to the UI. ChartCategoryDisplayOrder holds
 * category ids ordered by total time, largest first.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record GetCategoriesReportResponse(
    CategoryModel[] Categories,
    CategoriesByHourModel CategoriesByHour,
    int[] ChartCategoryDisplayOrder,
    CategoriesByTeamsOrUsersModel[] CategoriesByUser,
    CategoriesByTeamsOrUsersModel[] CategoriesByTeam,
    CategoriesDonutChartModel DonutChart);
