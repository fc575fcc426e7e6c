namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Display names of the resources of one ResourceType (marked with [ServiceProvider(type)]), keyed by
/// resource id.
/// </summary>
public interface IResourceNameProvider
{
    Task<Dictionary<string, string>> GetResourceNamesAsync(IEnumerable<string> resourceIds, CancellationToken cancellationToken);
}
