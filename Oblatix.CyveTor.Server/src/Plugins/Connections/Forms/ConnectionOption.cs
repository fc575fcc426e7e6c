/*
 * Name/value option whose Value is an untyped object, so any value type fits.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

public record ConnectionOption(string Name, object Value);
