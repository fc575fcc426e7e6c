using System.Collections.ObjectModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// A JSON object read into plain values: strings, numbers (long or double), booleans and null as
/// such, nested objects as <see cref="ReadOnlyJsonObject"/>, arrays as object arrays. Keys are
/// matched as written.
/// </summary>
public sealed class ReadOnlyJsonObject : ReadOnlyDictionary<string, object?>
{
    public ReadOnlyJsonObject()
        : this([])
    {
    }

    public ReadOnlyJsonObject(IEnumerable<KeyValuePair<string, object?>> values)
        : base(new Dictionary<string, object?>(values))
    {
    }

    /// <summary>
    /// The object of the JSON text; null for null, empty or "null" text.
    /// </summary>
    public static ReadOnlyJsonObject? Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        using var reader = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None };
        var token = JToken.ReadFrom(reader);
        return token.Type == JTokenType.Null ? null : FromObject((JObject)token);
    }

    public string ToJson() => JsonConvert.SerializeObject(this, JsonSettings.Default);

    private static ReadOnlyJsonObject FromObject(JObject obj) =>
        new(obj.Properties().Select(p => new KeyValuePair<string, object?>(p.Name, ToValue(p.Value))));

    private static object? ToValue(JToken token) =>
        token switch
        {
            JObject obj => FromObject(obj),
            JArray array => array.Select(ToValue).ToArray(),
            JValue value => value.Value,
            _ => token.ToString(Formatting.None),
        };
}
