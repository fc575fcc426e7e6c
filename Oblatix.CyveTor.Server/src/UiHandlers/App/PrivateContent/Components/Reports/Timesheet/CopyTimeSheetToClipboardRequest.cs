/*
 * Carries the timesheet report options that the UI sends to copy a report as text: data sources,
 * grouping, totals, rounding, filtering and a date range. The request is tagged with the FullUser
 * access level.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Timesheet;

[UiRequest(UiRequestAccess.FullUser)]
public record CopyTimeSheetToClipboardRequest(
    int? TeamId,
    string[] UserIds,
    string GroupBy,
    int TotalBy,
    bool IncludeNotes,
    bool IncludeFirstLastOccurence,
    bool EnableRounding,
    bool NeverRoundToZero,
    long RoundAccuracyInSeconds,
    int RoundType,
    bool IncludeNotRounded,
    string Filter,
    bool OnlyBillable,
    DateOnly From,
    DateOnly To) : IRequest<CopyTimeSheetToClipboardResponse>;
