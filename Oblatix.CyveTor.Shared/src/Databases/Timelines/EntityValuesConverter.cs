using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Databases.Timelines;

/// <summary>
/// Writes EntityValues as a JSON object of its values and reads it back from one (null stays null).
/// </summary>
public class EntityValuesConverter : JsonConverter<EntityValues>
{
    public override void WriteJson(JsonWriter writer, EntityValues? value, JsonSerializer serializer)
    {
        if (value == null)
            writer.WriteNull();
        else
            value.ToJObject().WriteTo(writer);
    }

    public override EntityValues? ReadJson(JsonReader reader, Type objectType, EntityValues? existingValue,
        bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        var token = JToken.Load(reader);
        if (token is not JObject jObject)
            throw new JsonSerializationException($"Entity values must be a JSON object, not {token.Type}.");
        return EntityValues.FromJObject(jObject);
    }
}
