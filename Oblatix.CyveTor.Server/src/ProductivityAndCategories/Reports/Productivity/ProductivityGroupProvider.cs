/*
 * Builds report groups for productivity assignment values, labelling each with the translated name
 * and color of its productivity type. The translation is read from the cache on every call. The
 * result maps each productive or unproductive assignment value to its group.
 */
#nullable enable

using Oblatix.CyveTor.Server.ProductivityAndCategories.Settings;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;

public class ProductivityGroupProvider : IProductivityAndCategoriesActivityReaderGroupProvider<ProductivityGroup>
{
	private readonly TranslationCache _translationCache;

	public ProductivityGroupProvider(TranslationCache translationCache)
	{
		_translationCache = translationCache;
	}

	public async Task<IReadOnlyDictionary<AssignmentValue, ProductivityGroup>> GetGroupsAsync(
		IEnumerable<AssignmentValue> assignmentValues, CancellationToken cancellationToken = default)
	{
		var translation = await _translationCache.GetTranslationAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
		// If the names hold the same productivity type twice, ToDictionary throws here. The
		// indexer below throws if a productivity type has no name entry. The `!.Value` below never
		// meets null, because the pattern matches only the two named values.
		var productivityTypeNameById = ProductivityTypeNames.Get(translation).ToDictionary(p => p.ProductivityType);
		// Duplicate assignment values are removed first so ToDictionary does not throw; only
		// productive and unproductive values get a group.
		return assignmentValues
			.Distinct()
			.Where(av => av.ProductivityType is ProductivityType.Productive or ProductivityType.Unproductive)
			.Select(av => new { AssignmentValue = av, Productivity = productivityTypeNameById[av.ProductivityType!.Value] })
			.ToDictionary(x => x.AssignmentValue, x => new ProductivityGroup(x.Productivity.ProductivityType, x.Productivity.Name, x.Productivity.Color));
	}
}
