/*
 * Creates or updates a custom category for a caller allowed to edit productivity settings. It
 * reads the current list from a tenant-scoped or global-scope updater, depending on multitenancy.
 * It then writes back the whole list, either with a new entry appended or with the matching entry
 * replaced, and commits once.
 */
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

public class SaveCategoryRequestHandler : IRequestHandler<SaveCategoryRequest, Unit>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly IMultitenancySettings _multitenancySettings;

    public SaveCategoryRequestHandler(GlobalAppSettings appSettings, IAuthorizationTokenAccessor authorizationTokenAccessor, IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<Unit> Handle(SaveCategoryRequest request, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token
            .AssertAuthorized(Operation.EditProductivity);

        using var appSettingsUpdater = _multitenancySettings.Enabled
            ? await _appSettings.GetUpdaterAsync(cancellationToken)
            : await _appSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);

        // The list is materialized once, so Any, Max and the later Select all see the same
        // snapshot of the updater's categories.
        var customCategories = appSettingsUpdater.GetCustomCategories().ToArray();

        if (request.Id is null)
        {
            // The new id is one above the current maximum, or 1001 when the list is empty. For
            // example, ids 1001 and 1004 give 1005. If the highest-numbered category has been
            // deleted, its id can be handed out again.
            var newCategory = new CustomCategorySettings(
                customCategories.Any() ? customCategories.Max(c => c.Id) + 1 : 1001,
                request.CategoryName,
                request.Color);

            appSettingsUpdater.SetCustomCategories(customCategories
                .Select(ProductivitySettingsFormatter.FormatCustomCategory)
                .Append(newCategory));
        }
        else
        {
            // If no entry has the requested id, the list is written back unchanged and no category
            // is added.
            appSettingsUpdater.SetCustomCategories(customCategories
                .Select(ProductivitySettingsFormatter.FormatCustomCategory)
                .Select(c => c.Id == request.Id
                    ? new CustomCategorySettings(request.Id.Value, request.CategoryName, request.Color)
                    : c));
        }

        await appSettingsUpdater.CommitAsync(cancellationToken);

        return Unit.Value;
    }
}
