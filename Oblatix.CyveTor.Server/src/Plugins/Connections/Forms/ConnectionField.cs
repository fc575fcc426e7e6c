/*
 * Base record for form fields, where Type names the field kind.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

public record ConnectionField(string Type, string Id, string Name, string IfField, object IfValue, string Description, string ErrorMessage = null);
