namespace Oblatix.CyveTor.Server.Web.Forms;

/// <summary>
/// The translation key of a form field's label.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class LabelAttribute(string label) : Attribute
{
    public string Label { get; } = label;
}
