/*
 * Describes a server connection entry in the client settings, with a factory that converts a
 * legacy CyveTorSettingsServer into one. The factory copies the URL, credentials, timelines and
 * screenshot publishing flag. It sets the authentication type to "Windows" and leaves the tokens,
 * tag refresh and headers null. Values equal to their defaults are stored as null.
 */
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsServerDto
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string AuthenticationType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int? SyncInterval { get; set; }
        public int? TagRefreshInterval { get; set; }
        public KeyValuePair<string, string>[] DefaultRequestHeaders { get; set; }
        public ClientSettingsServerTimelineDto[] Timelines { get; set; }
        public bool? PublishScreenshots { get; set; }
        public bool? BlurScreenshots { get; set; }
        public string _overrideTimelines { get; set; }
        public string _overridePublishScreenshots { get; set; }

        public bool? AllowSyncPause { get; set; }

        public static ClientSettingsServerDto CreateServerDtoFromLegacy(CyveTorSettingsServer server, int? publishInterval)
        {
            // The legacy URL also serves as the new entry's ID.
            ClientSettingsServerDto newServer = new()
            {
                Id = server.Url,
                Url = server.Url,
                AuthenticationType = "Windows",
                Username = server.Username,
                Password = server.Password,
                AccessToken = null,
                RefreshToken = null,
                SyncInterval = publishInterval.HasValue && publishInterval.Value != 60 ? publishInterval : null,
                TagRefreshInterval = null,
                DefaultRequestHeaders = null,
                Timelines = server.PublishedTimelines?.Select(a => new ClientSettingsServerTimelineDto()
                {
                    SchemaName = a.TimelineType,
                    Home = a.TimelineHome == ClientSettingsServerTimelineDto.DefaultHome ? null : a.TimelineHome,
                }).ToArray(),
                PublishScreenshots = server.PublishScreenshots,
            };
           return newServer;
        }
    }
}
