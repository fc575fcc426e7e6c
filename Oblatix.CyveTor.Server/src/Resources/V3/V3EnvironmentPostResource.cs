/*
 * Client-sent environment entries, with an optional id of an environment to replace.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3EnvironmentPostResource
{
    public string? ReplaceEnvironmentId { get; set; }
    public Dictionary<string, string>? Environment { get; set; }
}
