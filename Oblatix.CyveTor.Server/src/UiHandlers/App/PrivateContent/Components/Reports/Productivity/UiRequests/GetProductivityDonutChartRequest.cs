/*
 * Declares the request for the productivity donut chart, open to any signed-in user. It carries
 * the same date range, user, team, day and hour filters as the other productivity requests. It is
 * typed to return GetProductivityDonutChartResponse, and it implements IProductivityRequest so the
 * shared source data reader can take it.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using static Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.AnalyticsService;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests
{
    [UiRequest(UiRequestAccess.AllSignedIn)]
    public record GetProductivityDonutChartRequest(
        DateOnly From,
        DateOnly To,
        string[] UserIds,
        int? TeamId,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetProductivityDonutChartResponse>, IProductivityRequest
    {
        /// <summary>
        /// As in the sibling requests, each init property is set from its positional parameter, so
        /// the record can be built positionally or with an object initializer.
        /// </summary>
        public DateOnly From { get; init; } = From;

        public DateOnly To { get; init; } = To;

        public string[] UserIds { get; init; } = UserIds;

        public int? TeamId { get; init; } = TeamId;

        public string DaysOfWeek { get; init; } = DaysOfWeek;

        public string HoursOfDay { get; init; } = HoursOfDay;
    }
}
