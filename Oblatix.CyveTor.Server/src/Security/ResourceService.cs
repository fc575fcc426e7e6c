/*
 * Looks up display names for resource keys by grouping the keys by type and asking the provider
 * for each type once, with all of that type's ids.
 */
namespace Oblatix.CyveTor.Server.Security;

public class ResourceService
{
    private readonly Func<ResourceType, IResourceNameProvider?> _getResourceNameProviderOrNull;

    public ResourceService(Func<ResourceType, IResourceNameProvider?> getResourceNameProviderOrNull)
    {
        _getResourceNameProviderOrNull = getResourceNameProviderOrNull;
    }

    public async Task<Dictionary<ResourceKey, string>> GetResourceNamesAsync(
        IEnumerable<ResourceKey> resourceKeys,
        CancellationToken cancellationToken = default)
    {
        Dictionary<ResourceKey, string> result = new();

        foreach (var resourceKeyGroup in resourceKeys.GroupBy(k => k.Type))
        {
            var provider = _getResourceNameProviderOrNull(resourceKeyGroup.Key);

            var keys = resourceKeyGroup.Select(g => g.Id);

            var resourceName = provider != null
                ? await provider.GetResourceNamesAsync(keys, cancellationToken).ConfigureAwait(false)
                : new Dictionary<string, string>();

            foreach (var k in resourceKeyGroup)
            {
                // A type with no provider, or an id its provider did not name, maps to an empty
                // string; a key given twice makes Add throw.
                result.Add(k, resourceName.GetValueOrDefault(k.Id) ?? string.Empty);
            }
        }

        return result;
    }
}
