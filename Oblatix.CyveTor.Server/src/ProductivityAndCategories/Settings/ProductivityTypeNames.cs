/*
 * Builds display entries that pair a productivity type with a translated label and a CSS colour
 * value. It serves either one requested type or a lazy sequence over the three known types.
 */
using Oblatix.CyveTor.Shared.TranslationServices;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;

public record ProductivityTypeName(Shared.ProductivityAndCategories.ProductivityType ProductivityType, string Name, string Color);

public static class ProductivityTypeNames
{
    /// <summary>
    /// Yields lazily, so translation runs only as the caller enumerates, in the order productive,
    /// not productive, ignore.
    /// </summary>
    public static IEnumerable<ProductivityTypeName> Get(ITranslation translation)
    {
        yield return Get(translation, Shared.ProductivityAndCategories.ProductivityType.Productive);
        yield return Get(translation, Shared.ProductivityAndCategories.ProductivityType.NotProductive);
        yield return Get(translation, Shared.ProductivityAndCategories.ProductivityType.Ignore);
    }

    /// <summary>
    /// Colours are CSS custom-property references that the stylesheet resolves; Ignore gets no
    /// colour variable.
    /// </summary>
    public static ProductivityTypeName Get(ITranslation translation, Shared.ProductivityAndCategories.ProductivityType productivityType)
    {
        // Any value outside the three named members, such as an undefined integer cast to the
        // enum, throws ArgumentOutOfRangeException.
        return productivityType switch
        {
            Shared.ProductivityAndCategories.ProductivityType.Productive => new ProductivityTypeName(Shared.ProductivityAndCategories.ProductivityType.Productive, translation.Translate("productivitySection.productive"), "var(--productivity-productive-bg)"),
            Shared.ProductivityAndCategories.ProductivityType.NotProductive => new ProductivityTypeName(Shared.ProductivityAndCategories.ProductivityType.NotProductive, translation.Translate("productivitySection.unproductive"), "var(--productivity-unproductive-bg)"),
            Shared.ProductivityAndCategories.ProductivityType.Ignore => new ProductivityTypeName(Shared.ProductivityAndCategories.ProductivityType.Ignore, translation.Translate("ignore"), ""),
            _ => throw new ArgumentOutOfRangeException(nameof(productivityType), productivityType, null)
        };
    }
}
