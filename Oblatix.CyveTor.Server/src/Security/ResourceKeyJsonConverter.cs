using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// Writes a ResourceKey as its formatted string ("type;id") and reads it back.
/// </summary>
public class ResourceKeyJsonConverter : JsonConverter<ResourceKey>
{
    public override ResourceKey? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        return reader.TokenType == JsonTokenType.Null ? null : ResourceKey.Parse(reader.GetString());
    }

    public override void Write(Utf8JsonWriter writer, ResourceKey value, JsonSerializerOptions options)
    {
        writer.WriteStringValue(value.Format());
    }
}
