/*
 * Body for saving an activity's tag values, with an expected last change id.
 */
namespace Oblatix.CyveTor.Server.Resources.V3;

public class V3TagActivitySaveResource
{
    public string? ExpectedLastChangeId { get; set; }
    public V3TagValuesResource? Values { get; set; }
}
