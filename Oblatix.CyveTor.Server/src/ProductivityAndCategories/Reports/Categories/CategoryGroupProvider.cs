/*
 * Maps assignment values to category report groups. It loads the translation and takes the report
 * categories from a current settings snapshot, keyed by id. It then builds one CategoryGroup for
 * each distinct assignment value whose category is set and is not CategoryIds.Ignore.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;

public class CategoryGroupProvider(TranslationCache translationCache, GlobalAppSettings appSettings)
    : IProductivityAndCategoriesActivityReaderGroupProvider<CategoryGroup>
{
    private readonly TranslationCache _translationCache = translationCache;
    private readonly GlobalAppSettings _appSettings = appSettings;

    public async Task<IReadOnlyDictionary<AssignmentValue, CategoryGroup>> GetGroupsAsync(
        IEnumerable<AssignmentValue> assignmentValues,
        CancellationToken cancellationToken = default)
    {
        var translation =
            (await _translationCache.GetTranslationAsync(false, cancellationToken).ConfigureAwait(false));

        // ToDictionary throws if two report categories share an id.
        var categoryById = _appSettings.GetSnapshot().GetReportCategories(translation)
            .ToDictionary(c => c.Id);

        // Distinct keeps the final ToDictionary from throwing on repeated assignment values.
        // Values with no category, or with the ignore id, are left out of the result.
        return assignmentValues.Distinct()
            .Where(av => av.CategoryId.HasValue && av.CategoryId != CategoryIds.Ignore)
            .Select(av => new
            {
                AssignmentValue = av,
                Category = categoryById[av.CategoryId!.Value],
            })
            .ToDictionary(x => x.AssignmentValue,
                x => new CategoryGroup(x.Category.Id, x.Category.Name, x.Category.Color));
    }
}
