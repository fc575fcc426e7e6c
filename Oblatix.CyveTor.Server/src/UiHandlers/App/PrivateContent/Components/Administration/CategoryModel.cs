using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration;

/// <summary>
/// Category model.
/// </summary>
/// <param name="Id">Id.</param>
/// <param name="Name">Name.</param>
/// <param name="Color">Color.</param>
/// <param name="IsReadOnly">True when is read only.</param>
public record CategoryModel(int Id, string Name, string Color, bool IsReadOnly)
{
    /// <summary>
    /// Creates category model from category.
    /// </summary>
    /// <param name="category">Category.</param>
    public static CategoryModel Create(Category category)
    {
        // IsReadOnly comes from IsDefault, so default categories are shown as not editable and
        // every other category as editable.
        return new CategoryModel(category.Id, category.Name, category.Color, category.IsDefault);
    }
}
