namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// A layer of settings above the global one, such as one user's settings ("User", "12").
/// </summary>
public sealed record SettingsScope(string Name, string Value)
{
    /// <summary>
    /// The global scope: the settings shared by everybody, below every other scope.
    /// </summary>
    public static readonly SettingsScope Global = new("Global", "");

    public SettingsScope(string name, int value)
        : this(name, value.ToString(System.Globalization.CultureInfo.InvariantCulture))
    {
    }

    public bool IsGlobal => this == Global;

    public override string ToString() => IsGlobal ? Name : Name + ":" + Value;
}
