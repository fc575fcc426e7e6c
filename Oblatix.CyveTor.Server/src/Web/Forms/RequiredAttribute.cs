namespace Oblatix.CyveTor.Server.Web.Forms;

/// <summary>
/// A form field that must be filled in.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class RequiredAttribute : Attribute
{
}
