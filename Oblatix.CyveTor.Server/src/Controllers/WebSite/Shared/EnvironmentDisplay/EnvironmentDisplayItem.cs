/*
 * Pairs an environment id with its visibility string; both are set at construction.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Shared.EnvironmentDisplay;

public class EnvironmentDisplayItem(string environmentId, string visibility)
{
    public string EnvironmentId { get; } = environmentId;

    public string Visibility { get; } = visibility;
}
