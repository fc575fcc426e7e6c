/*
 * Serves the hourly productivity breakdown to any signed-in user. The request record carries the
 * date range, user and team selection, and the day and hour filter strings. The handler passes the
 * request to ProductivityRequestSourceDataReader as an IProductivityRequest and gets back per-user
 * hour-group times and translation data. It turns the translation into productivity type names and
 * hands those, the times and the configured day-start shift to ProductivityByHourModel.Create,
 * then wraps the resulting model in the response.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests
{
    [UiRequest(UiRequestAccess.AllSignedIn)]
    public record GetProductivityByHourRequest(
        DateOnly From,
        DateOnly To,
        string[] UserIds,
        int? TeamId,
        string DaysOfWeek,
        string HoursOfDay
    ) : IRequest<GetProductivityByHourResponse>, IProductivityRequest
    {
        /// <summary>
        /// Each explicit init property replaces the one the positional record would generate, and
        /// is set from the matching constructor parameter so positional construction still fills
        /// it.
        /// </summary>
        public DateOnly From { get; init; } = From;

        public DateOnly To { get; init; } = To;

        public string[] UserIds { get; init; } = UserIds;

        public int? TeamId { get; init; } = TeamId;

        public string DaysOfWeek { get; init; } = DaysOfWeek;

        public string HoursOfDay { get; init; } = HoursOfDay;
    }

    public record GetProductivityByHourResponse(
        ProductivityByHourModel Data
    );

    public class GetProductivityByHourRequestHandler : IRequestHandler<GetProductivityByHourRequest, GetProductivityByHourResponse>
    {
        private readonly ProductivityRequestSourceDataReader _sourceDataReader;
        private readonly GlobalAppSettings _globalAppSettings;

        public GetProductivityByHourRequestHandler(
            ProductivityRequestSourceDataReader sourceDataReader,
            GlobalAppSettings globalAppSettings)
        {
            _sourceDataReader = sourceDataReader;
            _globalAppSettings = globalAppSettings;
        }

        public async Task<GetProductivityByHourResponse> Handle(GetProductivityByHourRequest request, CancellationToken cancellationToken)
        {
            // The settings snapshot is read once, before the data fetch, and only its day-start
            // shift is used later.
            var snapshot = _globalAppSettings.GetSnapshot();

            // The reader's result is deconstructed, and its third element is discarded because the
            // hourly model does not take it.
            var (
                userHourGroupTimes,
                translation,
                _
                ) =
                await _sourceDataReader
                    .GetAsync(request, cancellationToken)
                    .ConfigureAwait(false);

            // The type names are materialized into an array so Create gets a fixed list rather
            // than a lazy sequence.
            var productivityTypes = ProductivityTypeNames.Get(translation).ToArray();

            var rows =
                ProductivityByHourModel.Create(
                    productivityTypes,
                    userHourGroupTimes,
                    snapshot.GetDayStartShift()
                );

            return new GetProductivityByHourResponse(
                rows
            );
        }
    }
}
