/*
 * Builds the data for the productivity assignment admin screen once the caller's token is checked
 * for the edit-productivity operation. It loads translated productivity type names and streams top
 * report groups, pairing each with its stored productivity type, category and number of
 * assignee-specific assignments. Browser apps are skipped. Assigned and unassigned groups are
 * capped separately, so one kind cannot crowd out the other.
 */
using System.Runtime.CompilerServices;
using Oblatix.CyveTor.Server.ProductivityAndCategories;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Database;
using Oblatix.CyveTor.Shared.Reporting.ReportQueries.TopGroups;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public class GetProductivityAssignmentsRequestHandler(
	IAuthorizationTokenAccessor authorizationTokenAccessor,
	AdminTopGroupReport adminTopGroupReport,
	TranslationCache translationCache,
	ProductivityAssignmentsReader productivityAssignmentsReader
) : IRequestHandler<GetProductivityAssignmentsRequest, GetProductivityAssignmentsResponse>
{
	public async Task<GetProductivityAssignmentsResponse> Handle(
		GetProductivityAssignmentsRequest request,
		CancellationToken cancellationToken
	)
	{
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

		var translation = await translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);
		var productivityTypeNames = ProductivityTypeNames
			.Get(translation)
			.Select(ProductivityTypeNameModels.Create)
			.ToArray();
		// Passing 1000 caps assigned and unassigned groups at 1000 each, so the response holds at
		// most 2000 groups.
		var topGroups = await GetTopGroupsAsync(request.Filter, 1000, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

		return new GetProductivityAssignmentsResponse(productivityTypeNames, topGroups);
	}

	private async IAsyncEnumerable<GroupReportModel> GetTopGroupsAsync(
		string? filter,
		int maxAssignedOrUnassignedCount,
		[EnumeratorCancellation] CancellationToken cancellationToken
	)
	{
		var assignments = await productivityAssignmentsReader.GetAsync(cancellationToken).ConfigureAwait(false);
		// Each group needs an entry with no assignee, because First throws otherwise; entries that
		// do have an assignee are only counted.
		var productivityAssignments = assignments.AllExcludingBrowsers
			.GroupBy(a => a.Key.Group)
			.ToDictionary(a => a.Key, a => new AssignmentValueInfo(
				a.First(c => c.Key.Assignee == null).Value,
				a.Count(d => d.Key.Assignee != null)
			))
			;

		var assignedCount = 0;
		var unassignedCount = 0;

		await foreach (var topGroup in adminTopGroupReport
			.GetAsync(new(GroupTypesExtensions.ReportGroupTypes, filter), cancellationToken)
			.ConfigureAwait(false))
		{
			if (topGroup.IsBrowserApp())
			{
				continue;
			}

			var productivityAssignment = productivityAssignments.GetValueOrDefault(new AssignmentGroup(topGroup.ReportGroupType.ToAssignmentGroupType(), topGroup.Key));

			// A group counts as assigned only when both productivity type and category are set; a
			// missing entry or either value being null counts as unassigned.
			if (productivityAssignment?.Value
				is
				{
					ProductivityType: not null,
					CategoryId: not null
				})
			{
				// Once one kind reaches its cap, further groups of that kind are skipped while
				// scanning continues for the other kind.
				if (assignedCount == maxAssignedOrUnassignedCount) continue;
				assignedCount++;
			}
			else
			{
				if (unassignedCount == maxAssignedOrUnassignedCount) continue;
				unassignedCount++;
			}

			yield return GroupReportModel.Create(topGroup, productivityAssignment?.Value?.ProductivityType, productivityAssignment?.Value?.CategoryId, productivityAssignment?.CustomAssignmentCount ?? 0);

			// Stops reading the report as soon as both caps are full, for example after 1000
			// assigned and 1000 unassigned groups have been yielded.
			if (assignedCount == maxAssignedOrUnassignedCount && unassignedCount == maxAssignedOrUnassignedCount) break;
		}
	}

	private record AssignmentValueInfo(
		AssignmentValue Value,
		int CustomAssignmentCount
	);
}
