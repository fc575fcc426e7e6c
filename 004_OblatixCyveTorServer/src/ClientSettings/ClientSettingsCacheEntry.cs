/*
 * One built cache state: per-user content, fallback content, and the serialized inputs used to
 * detect change; IsDirty asks for a rebuild.
 */
using System.Collections.Generic;

namespace Oblatix.CyveTor.Server.ClientSettings;

public record ClientSettingsCacheEntry(
    Dictionary<int, ClientSettingsCacheContent>? UserSpecific,
    ClientSettingsCacheContent EveryoneElse,
    string SerializedClientSettings)
{
    public bool IsDirty { get; set; }
}
