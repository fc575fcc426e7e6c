/*
 * Defines a form field tagged "inputfield" that carries an InputType string and an optional Value;
 * the static fields supply four InputType strings, though any string is accepted.
 */
namespace Oblatix.CyveTor.Server.Plugins.Connections.Forms;

public record ConnectionInputField : ConnectionField
{
    /// <summary>
    /// Only Id, InputType and Name are required; the lowercase value parameter sets Value.
    /// </summary>
    public ConnectionInputField(string Id, string InputType, string Name, string IfField = null, object IfValue = null, string value = null,
        string Description = null, string ErrorMessage = null) : base("inputfield", Id, Name, IfField, IfValue, Description, ErrorMessage)
    {
        this.InputType = InputType;
        Value = value;
    }

    public string InputType { get; init; }
    public string Value { get; init; }

    /// <summary>
    /// These are static readonly fields rather than const.
    /// </summary>
    public static readonly string TypeNumber = "number";
    public static readonly string TypeString = "string";
    public static readonly string TypeTextArea = "textArea";
    public static readonly string TypePassword = "password";
}
