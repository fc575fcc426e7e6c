/*
 * Startup hook for automatic category assignment. On start it starts the scheduler and then the
 * running provider. On stop it stops only the scheduler.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.StartupServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public class CategoriesStartupService : IStartupService
{
    private readonly CategoriesAutomaticAssignmentScheduler _categoriesAutomaticAssignmentScheduler;
    private readonly AutomaticCategoriesUpdateRunningProvider _automaticCategoriesUpdateRunningProvider;

    public CategoriesStartupService(CategoriesAutomaticAssignmentScheduler categoriesAutomaticAssignmentScheduler, AutomaticCategoriesUpdateRunningProvider automaticCategoriesUpdateRunningProvider)
    {
        _categoriesAutomaticAssignmentScheduler = categoriesAutomaticAssignmentScheduler;
        _automaticCategoriesUpdateRunningProvider = automaticCategoriesUpdateRunningProvider;
    }

    public async Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The scheduler's start is awaited before the provider is started. If it throws or is
        // cancelled, Start is never reached.
        await _categoriesAutomaticAssignmentScheduler.StartAsync(cancellationToken);
        _automaticCategoriesUpdateRunningProvider.Start();

        // Unknown is returned whatever happened above.
        return StartupServiceStartResult.Unknown;
    }

    /// <summary>
    /// Only the scheduler is stopped here. The running provider gets no stop call from this
    /// service.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        await _categoriesAutomaticAssignmentScheduler.StopAsync().ConfigureAwait(false);
    }
}
