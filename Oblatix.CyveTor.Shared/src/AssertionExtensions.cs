using System.Runtime.CompilerServices;

namespace Oblatix.CyveTor.Shared;

/// <summary>Checks of values that must hold; a failed check throws.</summary>
public static class AssertionExtensions
{
    public static T MustNotBeNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        where T : class =>
        value ?? throw new ArgumentNullException(name, $"'{name}' must not be null.");

    public static T MustNotBeNull<T>(this T? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        where T : struct =>
        value ?? throw new ArgumentNullException(name, $"'{name}' must not be null.");

    /// <summary>Throws when the value differs from the expected one; returns the value.</summary>
    public static T MustBe<T>(this T value, T expected, [CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (!EqualityComparer<T>.Default.Equals(value, expected))
        {
            throw new ArgumentException($"'{name}' must be '{expected}' but is '{value}'.", name);
        }

        return value;
    }
}
