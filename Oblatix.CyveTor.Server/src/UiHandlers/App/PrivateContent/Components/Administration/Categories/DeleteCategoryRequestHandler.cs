/*
 * Deletes a custom category for a caller allowed to edit productivity settings, in two separately
 * committed steps. First every assignment whose CategoryId equals the requested id gets its
 * ManualCategoryId cleared, and that change is committed. Then the custom-category list is
 * rewritten without that id and committed. A failure in the second step therefore leaves the
 * assignment changes already committed. Whether multitenancy is enabled decides if tenant-scoped
 * or global-scope settings are changed.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

public class DeleteCategoryRequestHandler : IRequestHandler<DeleteCategoryRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory;

    public DeleteCategoryRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings, AssignmentUpdaterFactory assignmentUpdaterFactory)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
        _assignmentUpdaterFactory = assignmentUpdaterFactory;
    }

    public async Task<Unit> Handle(DeleteCategoryRequest request, CancellationToken cancellationToken)
    {
        // The permission check comes before either updater is opened, so nothing is read or
        // changed until it passes.
        _authorizationTokenAccessor.Token
            .AssertAuthorized(Operation.EditProductivity);

        using (var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false))
        {
            // The filter uses CategoryId, but the update clears ManualCategoryId; the with-copy
            // carries every other field over unchanged.
            var assignments = assignmentUpdater.GetAssignments()
                .Where(a => a.Value.CategoryId == request.Id);

            foreach (var assignment in assignments)
                assignmentUpdater.Update(assignment.Key, assignment.Value with
                {
                    ManualCategoryId = null
                });

            await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
        }

        // This scope choice must match the one used when saving and validating categories, or the
        // handler would edit a different list.
        using (var appSettingsUpdater = _multitenancySettings.Enabled
                   ? await _appSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false)
                   : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
        {
            // An id that matches no category leaves the list as it was, and no error is raised;
            // the remaining entries are passed through FormatCustomCategory before they are
            // written back.
            appSettingsUpdater.SetCustomCategories(appSettingsUpdater.GetCustomCategories()
                .Where(c => c.Id != request.Id)
                .Select(ProductivitySettingsFormatter.FormatCustomCategory));

            await appSettingsUpdater.CommitAsync(cancellationToken);
        }

        return Unit.Value;
    }
}
