/*
 * Switches automatic category assignment on or off while the assignment scheduler is paused. After
 * the EditProductivity check, it clears any stored WebCat error and deletes all existing
 * assignments. It then writes the enabled flag and removes custom categories through a settings
 * updater; when disabling, it removes automatic categories as well. Only after the pause ends does
 * it either schedule a run one second out or stop the scheduler for the tenant.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Shared.Ui;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

[UiRequest(UiRequestAccess.LoggedIn)]
public record SaveEnableAutomaticCategoriesRequest(bool Enable) : IRequest<Unit>;

public class SaveEnableAutomaticCategoriesRequestHandler : IRequestHandler<SaveEnableAutomaticCategoriesRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly CategoriesAutomaticAssignmentScheduler _scheduler;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;
    private readonly WebCatServiceStatus _webCatServiceStatus;

    public SaveEnableAutomaticCategoriesRequestHandler(
        GlobalAppSettings appSettings,
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        CategoriesAutomaticAssignmentScheduler scheduler,
        IMultitenancySettings multitenancySettings,
        AssignmentUpdaterFactory assignmentUpdaterFactory,
        WebCatServiceStatus webCatServiceStatus)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _scheduler = scheduler;
        _multitenancySettings = multitenancySettings;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
        _webCatServiceStatus = webCatServiceStatus;
    }

    public async Task<Unit> Handle(SaveEnableAutomaticCategoriesRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditProductivity);

        _webCatServiceStatus.Error = null; // clear error if exists
        // The pause handle is disposed at the end of this block, so both the assignment commit and
        // the settings commit happen while the scheduler is paused.
        using (await _scheduler.PauseAsync().ConfigureAwait(false))
        {
            using (AssignmentUpdater assignmentUpdater =
                await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
            {
                // Existing assignments are cleared whether enabling or disabling, so every toggle
                // starts from an empty assignment set.
                assignmentUpdater.DeleteAll();

                await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            using IGlobalAppSettingsUpdater updater = _multitenancySettings.Enabled
                ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false);
            // With multitenancy enabled the updater comes from GetUpdaterAsync; otherwise it is
            // the global-scope updater.
            updater.SetAutomaticCategoriesEnabled(request.Enable);

            if (!request.Enable)
            {
                updater.DeleteAutomaticCategories();
            }

            // Custom categories are removed whatever the value of Enable.
            updater.DeleteCustomCategories();
            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // Rescheduling or stopping happens after the pause is released, so a run scheduled one
        // second later starts after the new settings were committed.
        if (request.Enable)
        {
            _scheduler.Schedule(TimeSpan.FromSeconds(1));
        }
        else
        {
            await _scheduler.StopForTenantAsync();
        }

        return Unit.Value;
    }
}
