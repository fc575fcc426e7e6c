using System.Text.Json;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// System.Text.Json serialisation of any value; by default with <see cref="JsonOptions.Default"/>
/// (camel-case names, enums by name), the form the readers of stored details expect.
/// </summary>
public static class DotNetJsonExtensions
{
    public static string ToDotNetJson<T>(this T value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(T), options ?? JsonOptions.Default);
}
