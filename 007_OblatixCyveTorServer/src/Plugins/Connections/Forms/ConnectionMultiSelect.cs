namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Multi-select field; Values holds the selected option values.
/// </summary>
public record ConnectionMultiSelect(string Id, string Name, string IfField, object IfValue, ConnectionOption[] Options,
    System.Collections.IEnumerable Values, string Description = null) : ConnectionField("multiselect", Id, Name, IfField, IfValue, Description);
