namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Type is "labelsfield". Action is optional and defaults to null. ErrorMessage is never set. The
/// plugins pass the values as "labels" and the description as "helpText".
/// </summary>
public record ConnectionLabelsField : ConnectionField
{
    public ConnectionLabelsField(string Id, string Name, string IfField = null, object IfValue = null, string[] labels = null,
        ConnectionAction Action = null, string helpText = null) : base("labelsfield", Id, Name, IfField, IfValue, helpText)
    {
        Values = labels;
        this.Action = Action;
    }

    public string[] Values { get; init; }
    public ConnectionAction Action { get; init; }
}
