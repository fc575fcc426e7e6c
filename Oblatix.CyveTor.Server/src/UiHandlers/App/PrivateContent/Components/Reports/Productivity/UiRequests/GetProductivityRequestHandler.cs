/*
 * Builds the full productivity report from one read of the shared source data. That read supplies
 * the times, the translation and a timeline filter, and the filter narrows the active user lookup.
 * All teams are loaded so that users can be grouped by team. One set of per-user productivity rows
 * feeds both the user and the team tables. The hourly view, header and donut chart are built
 * directly from the times.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;

using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Timelines;

public class GetProductivityRequestHandler(
    ProductivityRequestSourceDataReader sourceDataReader,
    TeamDatabase teamDatabase,
    GlobalAppSettings globalAppSettings,
    ActiveUserReader activeUserReader) : IRequestHandler<GetProductivityRequest, GetProductivityResponse>
{
    public async Task<GetProductivityResponse> Handle(GetProductivityRequest request, CancellationToken cancellationToken)
    {
        // Taking one snapshot means the day start shift and the donut chart read the same
        // settings.
        var snapshot = globalAppSettings.GetSnapshot();

        var (times, translation, timelineFilter) = await sourceDataReader.GetAsync(request, cancellationToken).ConfigureAwait(false);

        // The timeline filter from the source read is passed on here, so the user lookup matches
        // the data being reported. ToDictionaryAsync throws if two users share an id.
        var userById = await activeUserReader.GetActiveUsersAsync(new(request.From, request.To, null, timelineFilter), cancellationToken).ToDictionaryAsync(u => u.UserId, cancellationToken).ConfigureAwait(false);

        var teams = await teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        var teamById = teams.ToDictionary(t => t.TeamId);

        var typeNamesArray = ProductivityTypeNames.Get(translation).ToArray();

        var productivityByHour = ProductivityByHourModel.Create(typeNamesArray, times, snapshot.GetDayStartShift());

        var productivityByUsers = ProductivityByTeamsOrUsersModel.GetUserProductivity(userById, times).ToArray();

        var productivityTablesByUser = ProductivityByTeamsOrUsersModel.CreateByUser(productivityByUsers).ToArray();
        var productivityTablesByTeam = ProductivityByTeamsOrUsersModel.CreateByTeam(productivityByUsers, teamById).ToArray();

        var productivityScores = null as ProductivityScoreModel[];

        var header = ProductivityHeaderModel.Create(times);
        var donutChart = ProductivityDonutChartModel.Create(times, translation, snapshot);

        return new(productivityByHour, productivityTablesByUser, productivityTablesByTeam, productivityScores, donutChart, header);
    }
}
