/*
 * Describes a form field pairing a checkbox with an option, tagged "checkboxWithOption".
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

/// <summary>
/// ErrorMessage is never passed to the base, so it stays null.
/// </summary>
public record ConnectionCheckboxWithOption(string Id, string Name, string IfField, object IfValue, object CheckBoxText, object CheckBoxId, object CheckBoxValue, object OptionId, object OptionText, object OptionValue, object ReadOnlyOptionName, string Description = null) : ConnectionField("checkboxWithOption", Id, Name, IfField, IfValue, Description);
