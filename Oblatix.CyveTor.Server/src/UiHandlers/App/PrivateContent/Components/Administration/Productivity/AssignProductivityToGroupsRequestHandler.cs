/*
 * Applies one productivity type and category to a batch of assignment groups chosen in the UI.
 * First it checks that the caller may edit productivity. It then turns each group model into an
 * assignment update keyed only by group. All updates go through a single updater from the factory
 * and are committed together. An empty group list returns before any updater is created.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UsedImplicitly]
public class AssignProductivityToGroupsRequestHandler : IRequestHandler<AssignProductivityToGroupsRequest, Unit>
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public AssignProductivityToGroupsRequestHandler(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }

    public async Task<Unit> Handle(AssignProductivityToGroupsRequest request, CancellationToken cancellationToken)
    {
        // The permission check runs before the empty-list check, so it applies even when no groups
        // are sent.
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);
        if (!request.Groups.Any())
            return Unit.Value;

        // The type is converted once, outside the lambda, so every update built below shares the
        // same value.
        var requestProductivityType = request.ProductivityType.ToProductivityType();
        // Each group gives one update whose key has a null first part plus the converted group
        // type and key. All updates carry the same type and CategoryId.
        IEnumerable<AssignmentUpdate> updates = request.Groups
            .Select(g => new AssignmentUpdate(
                new AssignmentKey(null,
                    new AssignmentGroup(
                        g.GroupType.ToAssignmentGroupType(),
                        g.GroupKey)),
                requestProductivityType,
                request.CategoryId));

        // Because of the using declaration, the updater is disposed when the method exits, after
        // the commit.
        using var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
        assignmentUpdater.AddOrMergeWithExisting(updates);
        // The updates are only committed here, after all of them have been added.
        await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        return Unit.Value;
    }
}
