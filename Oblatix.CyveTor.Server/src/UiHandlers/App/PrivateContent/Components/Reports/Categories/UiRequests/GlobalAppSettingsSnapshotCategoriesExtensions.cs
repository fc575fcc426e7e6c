/*
 * Supplies the categories used by reports, read from the settings snapshot in the given
 * translation.
 */
using System.Linq;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Categories;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public static class GlobalAppSettingsSnapshotCategoriesExtensions
{
    public static IEnumerable<Category> GetReportCategories(
        this IGlobalAppSettingsSnapshot snapshot,
        ITranslation translation)
    {
        // The ignore category is dropped, so no report built from this list shows it, and the
        // remaining categories come back sorted by name.
        return snapshot.GetCategories(translation)
            .Where(c => c.Id != CategoryIds.Ignore)
            .OrderBy(c => c.Name);
    }
}
