/*
 * Option record holding a string identifier and a display name.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

public record MapperOption(string Id, string Name);
