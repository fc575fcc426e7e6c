namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Radio field; Value is the single selected option value (the plugins pass it as "checked").
/// </summary>
public record ConnectionRadio : ConnectionField
{
    public ConnectionRadio(string Id, string Name, string IfField, object IfValue, ConnectionOption[] Options, object @checked,
        string Description = null) : base("radio", Id, Name, IfField, IfValue, Description)
    {
        this.Options = Options;
        Value = @checked;
    }

    public ConnectionOption[] Options { get; init; }
    public object Value { get; init; }
}
