namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// A named value bound to "@Name" in a SQL text.
/// </summary>
public sealed record DbQueryParameter(string Name, object? Value)
{
    public static DbQueryParameter Create(string name, object? value) => new(name, value);
}
