using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.AutomaticCategoryAssignment;
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

/// <summary>
/// The category settings: "productivity.customCategories" (made by administrators),
/// "productivity.automaticCategories" (from the automatic category service, with their ETag) and
/// "productivity.automaticCategoriesEnabled".
/// </summary>
public static class ProductivityAppSettingsExtensions
{
    private const string CustomCategoriesPath = "productivity.customCategories";
    private const string AutomaticCategoriesPath = "productivity.automaticCategories";
    private const string AutomaticCategoriesEnabledPath = "productivity.automaticCategoriesEnabled";
    private const string AutomaticCategoriesETagPath = "productivity.automaticCategoriesETag";

    /// <summary>Color of the built-in Ignore category.</summary>
    public const string IgnoreColor = "#9E9E9E";

    public static CustomCategorySettings[] GetCustomCategories(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.GetArray<CustomCategorySettings>(CustomCategoriesPath) ?? [];

    public static void SetCustomCategories(this IGlobalAppSettingsUpdater updater, IEnumerable<CustomCategorySettings> categories) =>
        updater.Update(CustomCategoriesPath, categories.ToArray());

    public static void DeleteCustomCategories(this IGlobalAppSettingsUpdater updater) => updater.Delete(CustomCategoriesPath);

    public static AutomaticCategorySetting[]? GetAutomaticCategories(this IGlobalAppSettingsSnapshot snapshot)
    {
        var categories = snapshot.GetArray<AutomaticCategorySetting>(AutomaticCategoriesPath);
        return categories is { Length: > 0 } ? categories : null;
    }

    public static void SetAutomaticCategories(this IGlobalAppSettingsUpdater updater, AutomaticCategorySetting[] categories) =>
        updater.Update(AutomaticCategoriesPath, categories);

    public static void DeleteAutomaticCategories(this IGlobalAppSettingsUpdater updater)
    {
        updater.Delete(AutomaticCategoriesPath);
        updater.Delete(AutomaticCategoriesETagPath);
    }

    public static bool GetAutomaticCategoriesEnabled(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<bool?>(AutomaticCategoriesEnabledPath) ?? false;

    public static void SetAutomaticCategoriesEnabled(this IGlobalAppSettingsUpdater updater, bool enabled) =>
        updater.Update(AutomaticCategoriesEnabledPath, enabled);

    public static string? GetAutomaticCategoriesETag(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<string?>(AutomaticCategoriesETagPath);

    public static void SetAutomaticCategoriesETag(this IGlobalAppSettingsUpdater updater, string? etag) =>
        updater.Update(AutomaticCategoriesETagPath, etag);

    /// <summary>
    /// All categories a group can be put in: the built-in Ignore category, the automatic ones
    /// when automatic categories are on (read-only, names translated by their key), and the custom
    /// ones.
    /// </summary>
    public static Category[] GetCategories(this IGlobalAppSettingsSnapshot snapshot, ITranslation translation)
    {
        var categories = new List<Category> { new(CategoryIds.Ignore, translation.Translate("categories.ignore"), IgnoreColor, true) };
        if (snapshot.GetAutomaticCategoriesEnabled())
        {
            categories.AddRange((snapshot.GetAutomaticCategories() ?? [])
                .Where(c => c.Id != CategoryIds.Ignore)
                .Select(c => new Category(c.Id, NameOf(c, translation), c.Color, true)));
        }

        categories.AddRange(snapshot.GetCustomCategories()
            .Where(c => categories.All(existing => existing.Id != c.Id))
            .Select(c => new Category(c.Id, c.Name, c.Color)));
        return categories.ToArray();
    }

    /// <summary>
    /// An automatic category's name in the texts by its key; the name the service gave when the
    /// texts hold no such key (Translate throws for a missing key).
    /// </summary>
    private static string NameOf(AutomaticCategorySetting category, ITranslation translation)
    {
        try
        {
            return string.IsNullOrEmpty(category.TranslationKey) || translation.Translate(category.TranslationKey) is not { Length: > 0 } translated
                ? category.Name
                : translated;
        }
        catch (KeyNotFoundException)
        {
            return category.Name;
        }
    }
}
