namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Radio field; Value is the single selected option value.
/// </summary>
public record ConnectionRadio(string Id, string Name, string IfField, object IfValue, ConnectionOption[] Options, object Value,
    string Description = null) : ConnectionField("radio", Id, Name, IfField, IfValue, Description);
