using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Shared.Json;

/// <summary>
/// The Newtonsoft.Json settings used for stored and exchanged JSON: camel-case names, enums by
/// name, dates kept as written.
/// </summary>
public static class JsonSettings
{
    public static readonly JsonSerializerSettings Default = Create();

    public static JsonSerializerSettings Create() =>
        new()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Converters = { new StringEnumConverter() },
            DateParseHandling = DateParseHandling.None,
            NullValueHandling = NullValueHandling.Include,
        };
}
