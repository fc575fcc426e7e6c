namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Buttons and IconName default to null, not empty, so consumers must handle a missing button list.
/// The plugins pass the buttons as "actions".
/// </summary>
public record ConnectionForm
{
    public ConnectionForm(string name, string helpLink, ConnectionField[] fields, ConnectionAction[] actions = null, string iconName = null)
    {
        Name = name;
        HelpLink = helpLink;
        Fields = fields;
        Buttons = actions;
        IconName = iconName;
    }

    public string Name { get; init; }
    public string HelpLink { get; init; }
    public ConnectionField[] Fields { get; init; }
    public ConnectionAction[] Buttons { get; init; }
    public string IconName { get; init; }
}
