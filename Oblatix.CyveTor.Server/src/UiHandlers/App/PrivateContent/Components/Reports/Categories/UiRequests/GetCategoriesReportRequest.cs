/*
 * Describes an authenticated categories report query with a date range, explicit user ids, an
 * optional team, a grouping unit, and day-of-week and hour-of-day filters passed as strings.
 */
using Oblatix.CyveTor.Server.Reporting.ReportQueries.ActiveUsers;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DayStartShifting;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Ui;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

/// <summary>
/// Also implementing ICategoriesRequest lets the handler pass this same record straight to the
/// categories source data reader.
/// </summary>
[UiRequest(UiRequestAccess.Authenticated)]
public record GetCategoriesReportRequest(
    DateOnly From,
    DateOnly To,
    string[] UserIds,
    int? TeamId,
    int GroupByUnit,
    string DaysOfWeek,
    string HoursOfDay) 
    : IRequest<GetCategoriesReportResponse>, ICategoriesRequest;
