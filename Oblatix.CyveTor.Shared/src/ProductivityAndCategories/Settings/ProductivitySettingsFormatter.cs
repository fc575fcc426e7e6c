namespace Oblatix.CyveTor.Shared.ProductivityAndCategories.Settings;

public static class ProductivitySettingsFormatter
{
    /// <summary>
    /// The settings form of a custom category.
    /// </summary>
    public static CustomCategorySettings FormatCustomCategory(Category category) =>
        new(category.Id, category.Name, category.Color);

    public static CustomCategorySettings FormatCustomCategory(CustomCategorySettings category) => category;
}
