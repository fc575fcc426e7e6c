/*
 * Builds the categories report in one pass. It reads the tracked times, the translation and a user
 * filter, then loads the active users and all teams. From these it derives the name-sorted
 * category list, a ranking by total time, an hour breakdown, per-user and per-team breakdowns and
 * a donut chart. All settings come from a single snapshot taken at the start.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Teams;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public class GetCategoriesReportRequestHandler(
    CategoriesRequestSourceDataReader sourceDataReader,
    TeamDatabase teamDatabase,
    GlobalAppSettings globalAppSettings,
    ActiveUserReader activeUserReader
) : IRequestHandler<GetCategoriesReportRequest, GetCategoriesReportResponse>
{
    private readonly CategoriesRequestSourceDataReader _sourceDataReader = sourceDataReader;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ActiveUserReader _activeUserReader = activeUserReader;

    public async Task<GetCategoriesReportResponse> Handle(
        GetCategoriesReportRequest request,
        CancellationToken cancellationToken)
    {
        var snapshot = _globalAppSettings.GetSnapshot();
        // The user filter returned here, not request.UserIds, limits the active-user query, so
        // users and times come from the same reader call.
        var (times, translation, userIdFilter) = await _sourceDataReader.GetAsync(request, cancellationToken).ConfigureAwait(false);
        var activeUsers = _activeUserReader.GetActiveUsersAsync(new ActiveUserQuery(
            request.From,
            request.To,
            null,
            userIdFilter), cancellationToken);
        // Users are keyed by UserId so the per-user rows can match times to users.
        var userById = await activeUsers.ToDictionaryAsync(u => u.UserId, cancellationToken).ConfigureAwait(false);
        // Teams are keyed by TeamId for the per-team grouping, and the Dictionary constructor
        // throws if two teams share an id.
        var teams = new Dictionary<int, Team>(
            (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(t => KeyValuePair.Create(t.TeamId, t)));

        // The ignore category is already excluded, and sorting by name fixes the order of the
        // returned Categories array.
        var categories = snapshot.GetReportCategories(translation)
            .OrderBy(c => c.Name)
            .Select(CategoryModel.Create)
            .ToArray();
        // Ranks the same category ids by their total time in times, largest first. The hour
        // breakdown and donut chart use this order, and it is returned as
        // ChartCategoryDisplayOrder.
        var categoryOrderByTotalTimeDesc = categories
            .Select(c => c.Id)
            .GetOrderByTotalTimeDescending(times)
            .ToArray();
        var categoriesByHour = CategoriesByHourModel.Create(
            categories,
            categoryOrderByTotalTimeDesc,
            times,
            snapshot.GetDayStartShift());
        // Per-user rows are computed once and reused, so the user view and the team view are built
        // from the same figures.
        var rawUsers = CategoriesByTeamsOrUsersModel.GetUserCategories(
            userById,
            categories.Select(c => c.Id).ToArray(),
            times).ToArray();
        var categoriesByUser = CategoriesByTeamsOrUsersModel.CreateByUser(rawUsers).ToArray();
        var categoriesByTeam = CategoriesByTeamsOrUsersModel.CreateByTeam(rawUsers, teams).ToArray();
        // The snapshot's decimal separator and time span format make the chart labels follow the
        // display settings.
        var donutChart = CategoriesDonutChartModel.Create(
            times,
            categories,
            categoryOrderByTotalTimeDesc,
            translation,
            snapshot.GetDisplayDecimalSeparator(),
            snapshot.GetDisplayStatisticsTimeSpanFormat());

        return new GetCategoriesReportResponse(
            categories,
            categoriesByHour,
            categoryOrderByTotalTimeDesc,
            categoriesByUser,
            categoriesByTeam,
            donutChart);
    }
}
