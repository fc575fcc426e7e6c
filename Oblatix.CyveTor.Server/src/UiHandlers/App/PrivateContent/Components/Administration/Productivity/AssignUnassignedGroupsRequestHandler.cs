/*
 * Starts the automatic category assignment on request. It asks the scheduler for a run with zero
 * delay and returns without waiting for that run.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Mediator;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UsedImplicitly]
public class AssignUnassignedGroupsRequestHandler : IRequestHandler<AssignUnassignedGroupsRequest, Unit>
{
    private readonly CategoriesAutomaticAssignmentScheduler _categoriesAutomaticAssignmentScheduler;

    public AssignUnassignedGroupsRequestHandler(
        CategoriesAutomaticAssignmentScheduler categoriesAutomaticAssignmentScheduler)
    {
        _categoriesAutomaticAssignmentScheduler = categoriesAutomaticAssignmentScheduler;
    }

    public Task<Unit> Handle(AssignUnassignedGroupsRequest request, CancellationToken cancellationToken)
    {
        // TimeSpan.Zero requests no delay. The handler does not await the work, so its outcome is
        // not reported to the caller.
        _categoriesAutomaticAssignmentScheduler.Schedule(TimeSpan.Zero);
        // Nothing is awaited, so a completed task is returned.
        return Task.FromResult(Unit.Value);
    }
}
