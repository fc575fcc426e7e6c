/*
 * Maps plugin ids to starting-tag readers and checks proposed tags: they must be non-empty and
 * must not match another registered plugin's tags, ignoring case. Failures are reported as
 * translation keys, and Validate needs the plugin registered first or the dictionary lookup
 * throws.
 */
using System.Diagnostics.CodeAnalysis;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Plugins.Connections;

public class StartingTagsValidator
{
	private readonly Dictionary<string, IStartingTagsReader> _getListItems = new Dictionary<string, IStartingTagsReader>();

	public void Register(string pluginId, IStartingTagsReader checker)
	{
		// Add throws if the plugin id is already registered.
		_getListItems.Add(pluginId, checker);
	}

	public void Unregister(string pluginId)
	{
		_getListItems.Remove(pluginId);
	}

	public bool Validate(string pluginId, string[] startingTags, [NotNullWhen(false)] out string? errorTranslationKey)
	{
		if (startingTags.IsNullOrEmpty())
		{
			errorTranslationKey = "administration.plugins.emptyStartingTagsError";
			return false;
		}

		errorTranslationKey = null;

		// Tags equal to the plugin's current ones pass without checking other plugins.
		if (_getListItems[pluginId].GetStartingTags().StructuralEquals(startingTags))
		{
			return true;
		}

		// The check is order-sensitive: [a,b] clashes with [A,B] but not with [B,A].
		var areDuplicated = _getListItems
			.Where(x => x.Key != pluginId)
			.Select(x => x.Value)
			.Any(x => x.GetStartingTags() is { } originalTags && originalTags.SequenceEqual(startingTags, StringComparer.OrdinalIgnoreCase));

		if (areDuplicated == false)
		{
			return true;
		}

		errorTranslationKey = "administration.plugins.duplicateStartingTagsError";
		return false;
	}
}
