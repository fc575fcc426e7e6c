namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// Buttons and IconName default to null, not empty, so consumers must handle a missing button list.
/// </summary>
public record ConnectionForm(string Name, string HelpLink, ConnectionField[] Fields, ConnectionAction[] Buttons = null, string IconName = null);
