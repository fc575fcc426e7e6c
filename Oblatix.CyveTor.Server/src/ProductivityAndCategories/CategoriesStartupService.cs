/*
 * Startup hook for automatic category assignment. On start it first awaits the scheduler's start
 * and then starts the update-running provider; on stop it stops only the scheduler.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class CategoriesStartupService(CategoriesAutomaticAssignmentScheduler categoriesAutomaticAssignmentScheduler, AutomaticCategoriesUpdateRunningProvider automaticCategoriesUpdateRunningProvider)
    : IStartupService
{
    private readonly CategoriesAutomaticAssignmentScheduler _categoriesAutomaticAssignmentScheduler = categoriesAutomaticAssignmentScheduler;
    private readonly AutomaticCategoriesUpdateRunningProvider _automaticCategoriesUpdateRunningProvider = automaticCategoriesUpdateRunningProvider;

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The provider is started only after the scheduler has started. If the scheduler throws,
        // the provider is never started and Success is not returned.
        await _categoriesAutomaticAssignmentScheduler.StartAsync(cancellationToken);
        _automaticCategoriesUpdateRunningProvider.Start();
        return StartupServiceStartResult.Success;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The cancellation token is not passed on, and the update-running provider is not stopped
        // here.
        await _categoriesAutomaticAssignmentScheduler.StopAsync().ConfigureAwait(false);
    }
}
