namespace Oblatix.CyveTor.Server.Web.Forms;

/// <summary>
/// A form field whose value is a secret: shown masked and never sent back to the browser.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class SensitiveAttribute : Attribute
{
}
