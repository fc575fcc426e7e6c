/*
 * Checks a proposed category name against the stored custom categories and returns a translated
 * error text when the name is already taken. It reads a snapshot rather than an updater, so
 * nothing is changed. The tenant or global scope is chosen by the multitenancy flag, the same
 * choice the save and delete handlers make.
 */
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Multitenancy;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Categories;

public class ValidateCategoryNameRequestHandler : IRequestHandler<ValidateCategoryNameRequest, ValidateCategoryNameResponse>
{
    private readonly GlobalAppSettings _appSettings;
    private readonly TranslationCache _translationCache;
    private readonly IMultitenancySettings _multitenancySettings;

    public ValidateCategoryNameRequestHandler(GlobalAppSettings appSettings, TranslationCache translationCache, IMultitenancySettings multitenancySettings)
    {
        _appSettings = appSettings;
        _translationCache = translationCache;
        _multitenancySettings = multitenancySettings;
    }

    public async Task<ValidateCategoryNameResponse> Handle(ValidateCategoryNameRequest request, CancellationToken cancellationToken)
    {
        var appSettings = _multitenancySettings.Enabled
            ? _appSettings.GetSnapshot()
            : _appSettings.GetSnapshotForGlobalScope();

        var categories = appSettings.GetCustomCategories().ToArray();

        var translation = await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false);

        // The category's own id is skipped, so renaming a category to its current name passes.
        // Matching ignores case, so "Work" clashes with "work". A null CategoryId matches no id,
        // so the name is checked against every category.
        return categories.Any(c => c.Id != request.CategoryId && c.Name.Equals(request.CategoryName, StringComparison.OrdinalIgnoreCase))
            ? new ValidateCategoryNameResponse(translation.Translate("administration.productivity.duplicateCategoryNameError"))
            : new ValidateCategoryNameResponse(null);
    }
}
