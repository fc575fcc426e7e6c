/*
 * A productivity report query with LoggedUser access: a date range, user ids, an optional team, a
 * grouping unit and optional day and hour filters.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

[UiRequest(UiRequestAccess.LoggedUser)]
public record GetProductivityRequest(DateOnly From, DateOnly To, string[] UserIds, int? TeamId, int GroupByUnit, string? DaysOfWeek, string? HoursOfDay) : IRequest<GetProductivityResponse>, IProductivityRequest;
