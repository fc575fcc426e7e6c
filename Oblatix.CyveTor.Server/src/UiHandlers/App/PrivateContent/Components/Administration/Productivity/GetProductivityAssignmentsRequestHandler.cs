/*
 * Builds the list of groups an administrator sees when assigning productivity. Handle checks the
 * EditProductivity permission, loads translated productivity type names, then collects everything
 * GetTopGroupsAsync yields into an array. GetTopGroupsAsync joins the stored assignments, indexed
 * by group, with groups streamed from the admin top-group report narrowed by the request filter.
 * It skips browser apps and caps assigned and unassigned groups separately.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Reporting;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public class GetProductivityAssignmentsRequestHandler(
    IAuthorizationTokenAccessor authorizationTokenAccessor,
    AdminTopGroupReport adminTopGroupReport,
    TranslationCache translationCache,
    ProductivityAssignmentsReader productivityAssignmentsReader) : IRequestHandler<GetProductivityAssignmentsRequest, GetProductivityAssignmentsResponse>
{
    public async Task<GetProductivityAssignmentsResponse> Handle(GetProductivityAssignmentsRequest request, CancellationToken cancellationToken)
    {
        // The permission is checked before any translation or report data is loaded.
        authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);
        var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
        var productivityTypeNames = ProductivityTypeNames.Get(translation).Select(ProductivityTypeNameModels.Create).ToArray();
        // The cap of 1000 applies to assigned and unassigned groups separately, so the array can
        // hold up to 2000 groups.
        var groupReports = await GetTopGroupsAsync(request.Filter, maxAssignedOrUnassignedCount: 1000, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);
        return new GetProductivityAssignmentsResponse(productivityTypeNames, groupReports);
    }

    private async IAsyncEnumerable<GroupReportModel> GetTopGroupsAsync(string filter, int maxAssignedOrUnassignedCount, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var assignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
        // Per group, the entry with no assignee is the default and the rest count as overrides.
        // A group with only assignee entries gets a null default.
        var assignmentsDic = assignments.AllExcludingBrowsers.GroupBy(a => a.Key.Group).ToDictionary(a => a.Key, a => new AssignmentValueInfo(a.Where(x => x.Key.Assignee == null).Select(x => x.Value).FirstOrDefault(), a.Count(x => x.Key.Assignee != null)));
        var assignedCount = 0;
        var unassignedCount = 0;
        // Groups come in the report's order, so each cap keeps the first groups of its kind.
        await foreach (var group in adminTopGroupReport.GetAsync(new(GroupTypesExtensions.ReportGroupTypes, filter), cancellationToken).ConfigureAwait(false))
        {
            if (group.IsBrowserApp())
                continue;
            // Converts the report group type to the assignment group type and pairs it with the
            // group key. A group with no stored entries comes back null and falls to the
            // unassigned branch.
            var assignment = assignmentsDic.GetValueOrDefault(new(group.ReportGroupType.ToAssignmentGroupType(), group.Key));
            // A group counts as assigned only when its default entry has both a productivity type
            // and a category. A group with only overrides, or with just one of the two set, counts
            // as unassigned.
            if (assignment?.Value?.ProductivityType != null && assignment.Value.CategoryId != null)
            {
                // With a cap of 1000, the 1001st assigned group is skipped, but the loop keeps
                // running so that unassigned groups can still fill their cap.
                if (assignedCount == maxAssignedOrUnassignedCount)
                    continue;
                assignedCount++;
            }
            else
            {
                if (unassignedCount == maxAssignedOrUnassignedCount)
                    continue;
                unassignedCount++;
            }
            yield return GroupReportModel.Create(group, assignment?.Value?.ProductivityType, assignment?.Value?.CategoryId, assignment?.CustomAssignmentCount ?? 0);
            // Stops reading the report once both caps are full, because no further group could be
            // yielded.
            if (assignedCount == maxAssignedOrUnassignedCount && unassignedCount == maxAssignedOrUnassignedCount)
                break;
        }
    }

    /// <summary>
    /// Holds one group's default value, which is null when no entry lacks an assignee, and its
    /// number of assignee-specific entries.
    /// </summary>
    private record AssignmentValueInfo(AssignmentValue Value, int CustomAssignmentCount);
}
