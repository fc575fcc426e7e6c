namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Type is "labelsfield". Action is optional and defaults to null. ErrorMessage is never set.
/// </summary>
public record ConnectionLabelsField(string Id, string Name, string IfField, object IfValue, string[] Values, ConnectionAction Action = null, string Description = null) : ConnectionField("labelsfield", Id, Name, IfField, IfValue, Description);
