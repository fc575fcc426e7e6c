/*
 * Identifies a resource by type and string id, compared by value as a record, and converts it to
 * and from text of the form '{type number};{Id}'.
 */
using System.Text.Json.Serialization;
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Security;

[JsonConverter(typeof(ResourceKeyJsonConverter))]
public record ResourceKey(ResourceType Type, string Id)
{
    public static readonly ResourceKey Server = new ResourceKey(ResourceType.Server, "");

    public static ResourceKey Team(int teamId)
    {
        return new ResourceKey(ResourceType.Team, teamId.ToString());
    }

    public string Format()
    {
        return $"{(int)Type};{Id}";
    }

    public static ResourceKey? Parse(string? value)
    {
        if (value == null)
            return null;

        (string t, string id) = value.SplitFirst(";");

        // If the type part is not a number, int.Parse throws.
        return new ResourceKey((ResourceType)int.Parse(t), id);
    }
}
