/*
 * Wraps stored client settings and turns either the global block or one profile's content into a
 * DTO with Newtonsoft.Json.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Server.ClientSettings.Dto;
using Newtonsoft.Json;

namespace Oblatix.CyveTor.Server.ClientSettings;

public record ClientSettings(string Content, bool Enabled, string Global, IReadOnlyList<ClientSettingsProfile> Profiles)
{
    public ClientSettingsDto DeserializeGlobal()
    {
        return Deserialize(Global);
    }

    public ClientSettingsDto DeserializeProfile(string id)
    {
        // The first profile with a matching id wins. An unknown id, null Profiles or a profile
        // with null Content all reach Deserialize(null), which returns a new default DTO.
        return Deserialize(Profiles?.FirstOrDefault(a => a.Id == id)?.Content);
    }

    private ClientSettingsDto Deserialize(string? json)
    {
        return json != null ? JsonConvert.DeserializeObject<ClientSettingsDto>(json) : new ClientSettingsDto();
    }    
}
