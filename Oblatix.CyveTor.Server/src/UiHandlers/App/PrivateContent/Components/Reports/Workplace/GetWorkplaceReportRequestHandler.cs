/*
 * Builds a workplace report by clamping the requested end date to the client's today, loading the
 * user's stored per-day summaries and walking each date newest first. Each date yields a day
 * model, even with no stored summary, and feeds its office and remote parts into separate
 * aggregators. Days with both parts are counted, and that one count goes to both location
 * summaries. The response also reports whether workplace tracking is enabled with at least one
 * rule and whether productivity is defined.
 */
using Oblatix.CyveTor.Server.Client;
using Oblatix.CyveTor.Server.Workplaces;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Workplaces.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public class GetWorkplaceReportRequestHandler :
    IRequestHandler<GetWorkplaceReportRequest, GetWorkplaceReportResponse>
{
    private readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader;
    private readonly GlobalAppSettings _appSettings;
    private readonly IClientContextAccessor _clientContextAccessor;
    private readonly ProductivityAssignmentsReader _productivityAssignmentsReader;

    public GetWorkplaceReportRequestHandler(
        DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
        GlobalAppSettings appSettings,
        IClientContextAccessor clientContextAccessor,
        ProductivityAssignmentsReader productivityAssignmentsReader)
    {
        _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
        _appSettings = appSettings;
        _clientContextAccessor = clientContextAccessor;
        _productivityAssignmentsReader = productivityAssignmentsReader;
    }

    public async Task<GetWorkplaceReportResponse> Handle(GetWorkplaceReportRequest request,
        CancellationToken cancellationToken)
    {
        var multipleLocationDays = 0;

        var remoteSummaryAggregator = new WorkplaceReportSummaryAggregator();
        var officeSummaryAggregator = new WorkplaceReportSummaryAggregator();

        var today = _clientContextAccessor.Context.Time.Date.ToDateOnly();

        // Future dates are dropped: with today 10 May and To 20 May, rows stop at 10 May.
        var toDate = today < request.To ? today : request.To;

        var productivityAssignments =
            await _productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        var isProductivityDefined = productivityAssignments.IsProductivityDefined;

        var daySummaries = new List<WorkplaceReportDaySummaryModel>();
        // If From falls after the clamped end, for example when the whole range is in the future,
        // nothing is read and both the day list and the aggregators stay empty.
        if (request.From <= toDate)
        {
            // The reader is queried with the unclamped To, so entries after today may be fetched
            // but are never looked up. Keying by Date makes ToDictionaryAsync throw if two
            // summaries share a date.
            var summariesByDate = await _dayWorkplaceSummaryReader
                .GetAsync(request.UserId, request.From, request.To, cancellationToken)
                .ToDictionaryAsync(d => d.Date, cancellationToken)
                .ConfigureAwait(false);

            foreach (var date in request.From.Through(toDate).OrderDescending())
            {
                // A date with no summary gives null, which still yields a day row and passes null
                // to both aggregators.
                var nullableSummary = summariesByDate.GetValueOrDefault(date);

                var dayWorkplaceSummary = WorkplaceReportDaySummaryModel.Create(date, nullableSummary, isProductivityDefined);

                daySummaries.Add(dayWorkplaceSummary);

                officeSummaryAggregator.Add(nullableSummary?.Office);
                remoteSummaryAggregator.Add(nullableSummary?.Remote);
                if (nullableSummary is { Remote: not null, Office: not null })
                    multipleLocationDays++;
            }
        }

        var settingsSnapshot = _appSettings.GetSnapshot();
        var workplaceSettingsDefined = settingsSnapshot.GetWorkplaceEnabled() && settingsSnapshot.GetWorkplaceRules().Any();

        return new GetWorkplaceReportResponse(
            WorkplaceReportLocationSummaryModel.Create(officeSummaryAggregator, multipleLocationDays, isProductivityDefined),
            WorkplaceReportLocationSummaryModel.Create(remoteSummaryAggregator, multipleLocationDays, isProductivityDefined),
            daySummaries.ToArray(),
            workplaceSettingsDefined,
            isProductivityDefined);
    }
}
