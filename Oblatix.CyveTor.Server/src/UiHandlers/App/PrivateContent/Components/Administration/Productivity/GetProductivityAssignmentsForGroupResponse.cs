/*
 * Carries the assignee type names, the team and user choices, and one group's sorted assignments.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record GetProductivityAssignmentsForGroupResponse(
    AssigneeTypeNameModel[] AssigneeTypeNames,
    AssigneeNameModel[] Teams,
    AssigneeNameModel[] Users,
    GroupAssignmentModel[] Assignments);
