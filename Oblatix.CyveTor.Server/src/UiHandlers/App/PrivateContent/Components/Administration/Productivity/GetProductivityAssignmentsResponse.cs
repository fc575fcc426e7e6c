/*
 * Returns productivity type names and the group report models for display.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GetProductivityAssignmentsResponse(
    ProductivityTypeNameModels[] ProductivityTypeNames,
    GroupReportModel[] Groups);
