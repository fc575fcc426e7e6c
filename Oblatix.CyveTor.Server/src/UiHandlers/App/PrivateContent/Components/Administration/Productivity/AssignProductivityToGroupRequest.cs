/*
 * Replaces the manual productivity assignments of one group with the list sent from the UI. The
 * handler checks the EditProductivity right and turns each incoming assignment into an
 * AssignmentUpdate keyed by its assignee and the request's group. It deletes stored keys of that
 * group that are missing from the list, then merges the rest through AddOrMergeWithExisting. All
 * changes go through one AssignmentUpdater from the factory and are persisted by a single
 * CommitAsync, after which the updater is disposed.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssignmentUpdate(
    AssignmentKey Key,
    ProductivityType? ProductivityType,
    int? CategoryId);

[UiRequest(UiRequestAccess.Api)]
public record AssignProductivityToGroupRequest(
	int GroupType,
	string GroupKey,
    GroupAssignmentModel[] Assignments) : IRequest;

public class AssignProductivityToGroupRequestHandler : IRequestHandler<AssignProductivityToGroupRequest>
{
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public AssignProductivityToGroupRequestHandler(IAuthorizationTokenAccessor authorizationTokenAccessor, AssignmentUpdaterFactory assignmentUpdaterFactory)
	{
		_authorizationTokenAccessor = authorizationTokenAccessor;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }
    
	/// <summary>
	/// Two incoming assignments with the same assignee yield the same key, so building the
	/// dictionary throws before anything is changed. An assignment with no assignee gets a key with
	/// a null assignee.
	/// </summary>
	public async Task<Unit> Handle(AssignProductivityToGroupRequest request, CancellationToken cancellationToken)
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        // Group from UI
        var requestAssignmentGroup = new AssignmentGroup(request.GroupType.ToAssignmentGroupType(), request.GroupKey);

        // Each update for each new productivity should be new unique key
        var updateByKey = request.Assignments.Select(a => new AssignmentUpdate(
            new AssignmentKey(a.Assignee?.CreateAssignee(), requestAssignmentGroup),
            a.ProductivityType.ToProductivityType(),
            a.CategoryId
            ))
            .ToDictionary(u => u.Key);

        using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);

        // Delete assignments for the group that are not present in the update list
        foreach (var assignmentKey in assignmentUpdater.GetAssignments().Select(a => a.Key).Where(a => a.Group == requestAssignmentGroup))
            if (!updateByKey.ContainsKey(assignmentKey))
                assignmentUpdater.Delete(assignmentKey);

        // Runs after the deletions, so only keys still present in the request are written.
        assignmentUpdater.AddOrMergeWithExisting(updateByKey.Values);

        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        
        return Unit.Value;
	}
}
