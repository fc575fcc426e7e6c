namespace Oblatix.CyveTor.Shared.Timelines;

/// <summary>
/// A named value kept with a timeline. A large value may carry a hash, so clients that already
/// know the value can be sent the hash alone. Only public properties are shown to clients.
/// </summary>
public class TimelineProperty
{
    public string Name { get; }
    public string? Value { get; }
    public string? ValueHash { get; }
    public bool IsPublic { get; }

    public TimelineProperty(string name, string? value, string? valueHash, bool isPublic)
    {
        Name = name;
        Value = value;
        ValueHash = valueHash;
        IsPublic = isPublic;
    }

    public static TimelineProperty Create(string name, string? value, string? valueHash = null, bool isPublic = true)
    {
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("Timeline property name is required.", nameof(name));
        return new TimelineProperty(name, value, valueHash, isPublic);
    }
}
