/*
 * Bundles the date range, team, user, weekday and hour filters, grouping options and export type
 * for an hourly category export; the mediator reply is a FileStreamResult.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

[UiRequest(UiRequestAccess.WriteOperation)]
public record CategoriesExportByHourRequest(
    DateOnly From,
    DateOnly To,
    int? TeamId,
    string[]? UserIds,
    string? DaysOfWeek,
    string? HoursOfDay,
    int? GroupByTime,
    string? ExportType,
    int GroupBy
    ) : IRequest<FileStreamResult>;
