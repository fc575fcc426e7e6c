/*
 * One posted timeline property: action, name, value and value hash, all optional strings.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TimelinePropertiesPostResource
{
    public string? Action { get; set; }
    public string? Name { get; set; }
    public string? Value { get; set; }
    public string? ValueHash { get; set; }
}
