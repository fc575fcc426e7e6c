using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Helpers;

/// <summary>
/// Writes a key type as its text form and reads it back (System.Text.Json). It serves any type with
/// an instance method <c>string Format()</c> and a static method <c>Parse(string)</c> returning it.
/// </summary>
public sealed class ResourceKeyJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        GetFormat(typeToConvert) is not null && GetParse(typeToConvert) is not null;

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(KeyConverter<>).MakeGenericType(typeToConvert))!;

    private static MethodInfo? GetFormat(Type type) =>
        type.GetMethod("Format", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes) is { ReturnType: var r } m && r == typeof(string) ? m : null;

    private static MethodInfo? GetParse(Type type) =>
        type.GetMethod("Parse", BindingFlags.Public | BindingFlags.Static, [typeof(string)]) is { } m && type.IsAssignableFrom(m.ReturnType) ? m : null;

    private sealed class KeyConverter<T> : JsonConverter<T>
    {
        private readonly MethodInfo _format = GetFormat(typeof(T))!;
        private readonly MethodInfo _parse = GetParse(typeof(T))!;

        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Null ? default : (T?)_parse.Invoke(null, [reader.GetString()]);

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
            writer.WriteStringValue((string?)_format.Invoke(value, null));
    }
}
