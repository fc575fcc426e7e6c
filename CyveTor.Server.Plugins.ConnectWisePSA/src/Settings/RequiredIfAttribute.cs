using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

/// <summary>
/// Marks a value as required only while the named property holds the given value. It only marks:
/// nothing validates the settings it is put on.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class RequiredIfAttribute(string propertyName, object value) : ValidationAttribute
{
}
