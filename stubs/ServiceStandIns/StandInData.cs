// The stand-ins' in-memory store: the JSON data file, one section a service prefix ({"github": {...}, ...}).
using System.Text.Json.Nodes;

namespace ServiceStandIns;

public sealed class StandInData
{
    private readonly JsonObject _root;

    public StandInData(string? json) => _root = json is null ? new JsonObject() : JsonNode.Parse(json)!.AsObject();

    public JsonObject Section(string prefix)
    {
        lock (_root)
        {
            if (_root[prefix] is not JsonObject section)
                _root[prefix] = section = new JsonObject();
            return section;
        }
    }
}
