/*
 * Bundles each section of the full productivity report: hourly view, user and team tables, scores,
 * donut chart and header.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

public record GetProductivityResponse(ProductivityByHourModel ProductivityByHour, ProductivityByTeamsOrUsersModel[] ProductivityByUsers, ProductivityByTeamsOrUsersModel[] ProductivityByTeams, ProductivityScoreModel[] ProductivityScores, ProductivityDonutChartModel DonutChart, ProductivityHeaderModel Header);
