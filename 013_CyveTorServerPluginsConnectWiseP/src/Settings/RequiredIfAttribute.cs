using System.ComponentModel.DataAnnotations;

namespace CyveTor.Server.Plugins.ConnectWisePSA.Settings;

/// <summary>
/// Requires a value only while the named property holds the given value.
/// </summary>
[AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
public class RequiredIfAttribute(string propertyName, object value) : ValidationAttribute
{
    protected override ValidationResult? IsValid(object? fieldValue, ValidationContext context) =>
        fieldValue is null && Equals(context.ObjectType.GetProperty(propertyName)?.GetValue(context.ObjectInstance), value)
            ? new ValidationResult(ErrorMessage)
            : ValidationResult.Success;
}
