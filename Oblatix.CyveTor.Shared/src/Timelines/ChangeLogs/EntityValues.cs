using System.Collections;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// The named values of one timeline entity (or the changed part of them), as a JSON object.
/// Values are kept as JSON tokens, so two values are equal when their JSON is.
/// </summary>
public class EntityValues : IReadOnlyDictionary<string, object?>
{
    private readonly Dictionary<string, JToken> _values;

    public static readonly EntityValues Empty = new(new Dictionary<string, object?>());

    public EntityValues(IEnumerable<KeyValuePair<string, object?>> values)
    {
        _values = new Dictionary<string, JToken>();
        foreach (var (key, value) in values)
            _values[key] = ToToken(value);
    }

    public EntityValues(params KeyValuePair<string, object>[] values)
        : this(values.Select(v => new KeyValuePair<string, object?>(v.Key, v.Value)))
    {
    }

    public EntityValues(Dictionary<string, object> values)
        : this(values.Select(v => new KeyValuePair<string, object?>(v.Key, v.Value)))
    {
    }

    private EntityValues(Dictionary<string, JToken> tokens, bool _)
    {
        _values = tokens;
    }

    /// <summary>
    /// Leaves out every value that is null.
    /// </summary>
    public static EntityValues CreateNonNullValues(params KeyValuePair<string, dynamic>[] values)
    {
        return CreateNonNullValues((IEnumerable<KeyValuePair<string, dynamic>>)values);
    }

    public static EntityValues CreateNonNullValues(IEnumerable<KeyValuePair<string, dynamic>> values)
    {
        return new EntityValues(values
            .Where(v => (object?)v.Value != null)
            .Select(v => new KeyValuePair<string, object?>(v.Key, (object?)v.Value)));
    }

    public static EntityValues FromJObject(JObject jObject)
    {
        return new EntityValues(jObject.Properties().ToDictionary(p => p.Name, p => p.Value.DeepClone()), true);
    }

    public JObject ToJObject()
    {
        var result = new JObject();
        foreach (var (key, value) in _values)
            result[key] = value.DeepClone();
        return result;
    }

    public JToken? GetToken(string key) => _values.GetValueOrDefault(key);

    public T? GetValue<T>(string key)
    {
        var token = GetToken(key);
        return token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();
    }

    /// <summary>
    /// These values with the given ones laid over them; a null value removes the key.
    /// </summary>
    public EntityValues Merge(EntityValues? update)
    {
        var result = new Dictionary<string, JToken>(_values);
        if (update != null)
        {
            foreach (var (key, token) in update._values)
            {
                if (token.Type == JTokenType.Null)
                    result.Remove(key);
                else
                    result[key] = token.DeepClone();
            }
        }
        return new EntityValues(result, true);
    }

    /// <summary>
    /// The values of this entity that differ from the given new values: (old, new) pairs holding
    /// only changed keys, or null when nothing differs. Keys missing from newValues are kept.
    /// </summary>
    public (EntityValues OldValues, EntityValues NewValues)? Diff(EntityValues newValues)
    {
        var oldResult = new Dictionary<string, JToken>();
        var newResult = new Dictionary<string, JToken>();
        foreach (var (key, token) in newValues._values)
        {
            var existing = _values.GetValueOrDefault(key);
            if (existing != null && JToken.DeepEquals(existing, token))
                continue;
            if (existing == null && token.Type == JTokenType.Null)
                continue;
            oldResult[key] = existing?.DeepClone() ?? JValue.CreateNull();
            newResult[key] = token.DeepClone();
        }
        return newResult.Count == 0 ? null : (new EntityValues(oldResult, true), new EntityValues(newResult, true));
    }

    private static JToken ToToken(object? value)
    {
        return value switch
        {
            null => JValue.CreateNull(),
            JToken token => token.DeepClone(),
            _ => JToken.FromObject(value)
        };
    }

    public object? this[string key] => _values[key];
    public IEnumerable<string> Keys => _values.Keys;
    public IEnumerable<object?> Values => _values.Values;
    public int Count => _values.Count;
    public bool ContainsKey(string key) => _values.ContainsKey(key);

    public bool TryGetValue(string key, out object? value)
    {
        var found = _values.TryGetValue(key, out var token);
        value = token;
        return found;
    }

    public IEnumerator<KeyValuePair<string, object?>> GetEnumerator() =>
        _values.Select(v => new KeyValuePair<string, object?>(v.Key, v.Value)).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public override bool Equals(object? obj) =>
        obj is EntityValues other && JToken.DeepEquals(ToJObject(), other.ToJObject());

    public override int GetHashCode() => _values.Count;
}
