namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Marks a settings value that is kept in the settings but not shown or asked for in a form.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter | AttributeTargets.Field)]
public sealed class HiddenAttribute : Attribute
{
}
