namespace Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;

/// <summary>
/// The tracked properties of an activity shown with it (e.g. a document's path or a page's
/// address), in the order given; <see cref="None"/> when it has none.
/// </summary>
public record TrackedPropertiesDisplay(IReadOnlyList<KeyValuePair<string, string>> Properties)
{
    public static readonly TrackedPropertiesDisplay None = new([]);

    /// <summary>The text values of <paramref name="values"/> that are not empty; other values are left out.</summary>
    public static TrackedPropertiesDisplay FromValues(IEnumerable<KeyValuePair<string, object?>>? values)
    {
        var properties = (values ?? [])
            .Where(v => v.Value is string text && !string.IsNullOrWhiteSpace(text))
            .Select(v => new KeyValuePair<string, string>(v.Key, (string)v.Value!))
            .ToArray();
        return properties.Length == 0 ? None : new TrackedPropertiesDisplay(properties);
    }

    public bool IsEmpty => Properties.Count == 0;

    /// <summary>"name: value; name: value".</summary>
    public override string ToString() => string.Join("; ", Properties.Select(p => p.Key + ": " + p.Value));
}
