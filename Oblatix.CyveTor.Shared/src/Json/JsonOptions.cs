using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// The System.Text.Json options used for stored and exchanged JSON: camel-case names, enums by
/// name, case-insensitive reading.
/// </summary>
public static class JsonOptions
{
    public static readonly JsonSerializerOptions Default = Create();

    public static JsonSerializerOptions Create() =>
        new(JsonSerializerDefaults.Web)
        {
            Converters = { new JsonStringEnumConverter() },
        };
}
