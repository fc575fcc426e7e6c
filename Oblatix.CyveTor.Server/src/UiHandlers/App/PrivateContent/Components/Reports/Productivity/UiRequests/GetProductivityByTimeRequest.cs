/*
 * Serves productivity rows grouped by a chosen time unit to any signed-in user. The handler
 * fetches the source data through the shared reader and keeps only its Times. It then gathers the
 * inputs for ProductivityByTimeRowFactory: the times, the request's date range, the grouping value
 * cast to the GroupByTime enum, the first day of the week from settings, and the parsed
 * day-of-week filter. The rows the factory yields are each mapped through
 * ProductivityByTimeRowModel.Create and returned as an array.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries;
using Oblatix.CyveTor.Shared.Ui;
using static Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.ProductivityByTimeRowFactory;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests
{
    [UiRequest(UiRequestAccess.AllSignedIn)]
    public record GetProductivityByTimeRequest(
        DateOnly From,
        DateOnly To,
        string[] UserIds,
        int? TeamId,
        int GroupByTime,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetProductivityByTimeResponse>, IProductivityRequest
    {
        public DateOnly From { get; init; } = From;

        public DateOnly To { get; init; } = To;

        public string[] UserIds { get; init; } = UserIds;

        public int? TeamId { get; init; } = TeamId;

        /// <summary>
        /// The grouping arrives as a plain int and is cast to the GroupByTime enum by the handler.
        /// </summary>
        public int GroupByTime { get; init; } = GroupByTime;

        public string DaysOfWeek { get; init; } = DaysOfWeek;

        public string HoursOfDay { get; init; } = HoursOfDay;
    }

    public record GetProductivityByTimeResponse(
        ProductivityByTimeRowModel[] Rows
    );

    public class GetProductivityByTimeRequestHandler : IRequestHandler<GetProductivityByTimeRequest, GetProductivityByTimeResponse>
    {
        private readonly ProductivityRequestSourceDataReader _sourceDataReader;
        private readonly GlobalAppSettings _appSettings;

        public GetProductivityByTimeRequestHandler(
            ProductivityRequestSourceDataReader sourceDataReader,
            GlobalAppSettings appSettings)
        {
            _sourceDataReader = sourceDataReader;
            _appSettings = appSettings;
        }

        public async Task<GetProductivityByTimeResponse> Handle(GetProductivityByTimeRequest request, CancellationToken cancellationToken)
        {
            // The snapshot supplies only the first day of the week, which the factory receives for
            // week grouping.
            var appSettingsSnapshot = _appSettings.GetSnapshot();

            // Only the Times member of the reader's result is used, so any translation data it
            // returns is ignored here.
            var times =
                (await _sourceDataReader
                    .GetAsync(request, cancellationToken)
                    .ConfigureAwait(false)).Times;

            // The tuple only names the factory's inputs. The day filter becomes a HashSet for
            // lookups, and if ParseDaysOfWeek returns null, the null conditional operator passes
            // null on instead of throwing.
            var (
                userHourGroupTimes,
                 startDate,
                 endDate,
                 groupByTime,
                 firstDayOfWeek,
                 daysOfWeekFilter
                 ) =
             (
                times,
                request.From,
                request.To,
                (GroupByTime)request.GroupByTime,
                appSettingsSnapshot.GetGeneralFirstDayOfWeek(),
                AnalyticsService.ParseDaysOfWeek(request.DaysOfWeek)?.ToHashSet()
             );

            // Each factory row is projected into its UI model, and ToArray runs the lazy query
            // before the response is built.
            var rows =
                 ProductivityByTimeRowFactory.CreateProductivityByTimeRows(
                     userHourGroupTimes,
                     startDate,
                     endDate,
                     groupByTime,
                     firstDayOfWeek,
                     daysOfWeekFilter
                     )
                .Select(ProductivityByTimeRowModel.Create)
                .ToArray();

            return new GetProductivityByTimeResponse(
                rows
            );
        }
    }
}
