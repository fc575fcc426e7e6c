namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Multi-select field; Values holds the selected option values (the plugins pass them as "value"),
/// EmptyPlaceholder the text shown while nothing is selected.
/// </summary>
public record ConnectionMultiSelect : ConnectionField
{
    public ConnectionMultiSelect(string Id, string Name, string IfField = null, object IfValue = null, ConnectionOption[] options = null,
        System.Collections.IEnumerable value = null, string Description = null, string emptyPlaceholder = null)
        : base("multiselect", Id, Name, IfField, IfValue, Description)
    {
        Options = options;
        Values = value;
        EmptyPlaceholder = emptyPlaceholder;
    }

    public ConnectionOption[] Options { get; init; }
    public System.Collections.IEnumerable Values { get; init; }
    public string EmptyPlaceholder { get; init; }
}
