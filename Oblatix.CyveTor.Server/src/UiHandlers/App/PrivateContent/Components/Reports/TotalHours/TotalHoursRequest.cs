/*
 * Mediator request record for the total hours report, carrying a date range, team, user ids,
 * grouping and weekday filter.
 */
using System;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TotalHours;

[UiRequest(UiRequestAccess.PrivateScreen)]
public record TotalHoursRequest(DateOnly From, DateOnly To, int? TeamId, string[] UserIds, int GroupBy, string DaysOfWeek) : IRequest<TotalHoursResponse>;
