/*
 * Routes server JSON serialization and deserialization through Newtonsoft.Json with one shared
 * default settings object, so every caller uses identical settings.
 */
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.Serialization.Json;

public static class JsonSerializer
{
    public static string Serialize(object value)
        => Newtonsoft.Json.JsonConvert.SerializeObject(value, JsonSettings.Default);
    
    /// <summary>
    /// Returns null when the text is the JSON literal null.
    /// </summary>
    public static object? Deserialize(string value, Type type)
        => Newtonsoft.Json.JsonConvert.DeserializeObject(value, type, JsonSettings.Default);
    
    public static T? Deserialize<T>(string value)
        => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value, JsonSettings.Default);
}
