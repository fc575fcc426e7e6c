using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared;

/// <summary>
/// An immutable tree of settings kept as a JSON object. Keys are addressed by dotted paths
/// ("web.host.portNumber"); every change returns a new instance and leaves this one as it is.
/// </summary>
public sealed class DynamicSettings
{
    public static readonly DynamicSettings Empty = new(new JObject());

    private readonly JObject _root;

    public DynamicSettings(string? json)
        : this(Parse(json))
    {
    }

    public DynamicSettings(JObject root)
    {
        _root = root;
    }

    /// <summary>
    /// The root object. Callers must not change it.
    /// </summary>
    public JObject Root => _root;

    public bool IsEmpty => !_root.HasValues;

    public static DynamicSettings FromObject(object? value) =>
        value switch
        {
            null => Empty,
            DynamicSettings settings => settings,
            string json => new DynamicSettings(json),
            _ => new DynamicSettings((JObject)ToToken(value)),
        };

    /// <summary>
    /// The value at the path converted to T, or default(T) when the path is missing or null.
    /// </summary>
    public T Get<T>(string path)
    {
        var token = SelectToken(path);
        if (token is null || token.Type == JTokenType.Null)
            return default!;
        return token.ToObject<T>(JsonSerializer.Create(JsonSettings.Default))!;
    }

    /// <summary>
    /// A leaf's value as text, or the JSON text of an object or array; null when the path is
    /// missing or null.
    /// </summary>
    public string? Get(string path)
    {
        var token = SelectToken(path);
        return token switch
        {
            null => null,
            { Type: JTokenType.Null } => null,
            JValue { Type: JTokenType.Date } v => ((DateTime)v.Value!).ToString("O"),
            JValue v => Convert.ToString(v.Value, System.Globalization.CultureInfo.InvariantCulture),
            _ => token.ToString(Formatting.None),
        };
    }

    public bool Contains(string path) => SelectToken(path) is not null;

    public JToken? SelectToken(string path)
    {
        JToken current = _root;
        foreach (var segment in SplitPath(path))
        {
            if (current is not JObject obj || !obj.TryGetValue(segment, out var next))
                return null;
            current = next;
        }

        return current;
    }

    /// <summary>
    /// Sets the value at the path, creating the objects on the way; a value that is no object
    /// on the way is replaced by an object.
    /// </summary>
    public DynamicSettings Update(string path, object? value)
    {
        var segments = SplitPath(path);
        var token = ToToken(value);
        if (segments.Length == 0)
        {
            return token is JObject obj ? new DynamicSettings(obj) : throw new ArgumentException("Only an object can replace the root.", nameof(value));
        }

        var root = (JObject)_root.DeepClone();
        var parent = root;
        foreach (var segment in segments[..^1])
        {
            if (parent[segment] is not JObject child)
            {
                child = new JObject();
                parent[segment] = child;
            }

            parent = child;
        }

        parent[segments[^1]] = token;
        return new DynamicSettings(root);
    }

    /// <summary>
    /// Like <see cref="Update"/>, but a null value leaves the settings as they are, and so does a
    /// value equal to the one the defaults hold at the path.
    /// </summary>
    public DynamicSettings UpdateOrNull(string path, object? value, DynamicSettings? defaultSettings = null)
    {
        if (value is null)
            return this;
        if (defaultSettings?.SelectToken(path) is { } defaultValue && JToken.DeepEquals(defaultValue, ToToken(value)))
            return this;
        return Update(path, value);
    }

    /// <summary>
    /// Removes the key at the path; objects left empty by the removal stay.
    /// </summary>
    public DynamicSettings Delete(string path)
    {
        var segments = SplitPath(path);
        if (segments.Length == 0)
            return Empty;
        if (SelectToken(path) is null)
            return this;

        var root = (JObject)_root.DeepClone();
        JObject parent = root;
        foreach (var segment in segments[..^1])
            parent = (JObject)parent[segment]!;
        parent.Remove(segments[^1]);
        return new DynamicSettings(root);
    }

    /// <summary>
    /// Deep merge: objects merge key by key, while arrays, leaves and explicit nulls of the other
    /// settings replace what is here.
    /// </summary>
    public DynamicSettings Merge(DynamicSettings other)
    {
        if (other.IsEmpty)
            return this;
        // Both are immutable, so an empty side needs no copy.
        if (IsEmpty)
            return other;
        var root = (JObject)_root.DeepClone();
        MergeInto(root, other._root);
        return new DynamicSettings(root);
    }

    public DynamicSettings Merge(string json) => Merge(new DynamicSettings(json));

    /// <summary>
    /// Every leaf (value or array) under the container at the given path ("" or "." for the
    /// root), with its full dotted path.
    /// </summary>
    public IEnumerable<(string Path, object? Value)> EnumerateLeaves(string startingWithContainerPath = "")
    {
        var start = startingWithContainerPath is "" or "." ? _root : SelectToken(startingWithContainerPath);
        if (start is not JObject container)
            yield break;

        foreach (var leaf in EnumerateLeaves(container))
            yield return leaf;
    }

    public IEnumerable<string> GetRootKeys() => _root.Properties().Select(p => p.Name).ToArray();

    public string Serialize(bool indented = false) => _root.ToString(indented ? Formatting.Indented : Formatting.None);

    public override string ToString() => Serialize();

    public static JToken ToToken(object? value) =>
        value switch
        {
            null => JValue.CreateNull(),
            DynamicSettings settings => settings._root.DeepClone(),
            JToken token => token.DeepClone(),
            _ => JToken.FromObject(value, JsonSerializer.Create(JsonSettings.Default)),
        };

    internal static string[] SplitPath(string path) =>
        string.IsNullOrEmpty(path) || path == "."
            ? []
            : path.Split('.');

    private static IEnumerable<(string Path, object? Value)> EnumerateLeaves(JObject container)
    {
        foreach (var property in container.Descendants().OfType<JProperty>())
        {
            if (property.Value is JObject)
                continue;
            // Values inside arrays are part of their array's leaf.
            if (property.Ancestors().Any(a => a is JArray))
                continue;
            var value = property.Value is JValue v ? v.Value : property.Value.ToObject<object>();
            yield return (GetDottedPath(property), value);
        }
    }

    private static string GetDottedPath(JProperty property)
    {
        var names = property.AncestorsAndSelf().OfType<JProperty>().Select(p => p.Name).Reverse();
        return string.Join(".", names);
    }

    private static void MergeInto(JObject target, JObject source)
    {
        foreach (var property in source.Properties())
        {
            if (property.Value is JObject sourceChild && target[property.Name] is JObject targetChild)
                MergeInto(targetChild, sourceChild);
            else
                target[property.Name] = property.Value.DeepClone();
        }
    }

    private static JObject Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return new JObject();
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        return JObject.Load(reader);
    }
}
