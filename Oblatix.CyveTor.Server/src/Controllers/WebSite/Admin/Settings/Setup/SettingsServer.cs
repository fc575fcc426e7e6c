/*
 * Models a client's server connection and the timelines it publishes, and converts between the
 * legacy CyveTorSettingsServer form and this JSON form. Timeline homes default to device:
 * SettingsServerTimeline fills in a null home, and SettingsServerTimelineDto writes the default
 * back as null so it is left out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Shared.UserSettings.Dto;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.Setup;

public static class TimelineHome
{
    public static readonly string Device = "device";

    public static readonly string Server = "server";
}

public class SettingsServerTimeline
{
    public static readonly string DefaultHome = TimelineHome.Device;

    public SettingsServerTimeline(string schemaName, string home)
    {
        SchemaName = schemaName;
        // A null home means the default, so every instance has a non-null Home.
        Home = home ?? DefaultHome;
    }

    public string SchemaName { get; }

    public string Home { get; }

    public bool Includes(string timelineSchemaName, string home)
    {
        // Both parts compare case-insensitively, and a null home is again read as device. For
        // example, ("Apps", "Device") includes ("apps", null).
        return string.Equals(SchemaName, timelineSchemaName, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Home, home ?? DefaultHome, StringComparison.OrdinalIgnoreCase);
    }
}

public class SettingsServerTimelineDto
{
    public string SchemaName { get; set; }

    public string Home { get; set; }

    public static SettingsServerTimelineDto Create(SettingsServerTimeline timeline)
    {
        return timeline == null
            ? null
            : new SettingsServerTimelineDto
            {
                SchemaName = timeline.SchemaName,
                Home = timeline.Home == SettingsServerTimeline.DefaultHome ? null : timeline.Home
            };
    }
}

public class SettingsServer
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

    public SettingsServerTimelineDto[] Timelines { get; set; }

    public bool PublishScreenshots { get; set; }

    public static SettingsServer CreateServerDtoFromLegacy(CyveTorSettingsServer server, int? publishInterval)
    {
        // The URL doubles as the id, so two legacy servers with the same URL get the same id.
        var id = server.Url;

        return new SettingsServer
        {
            Id = id,
            Url = server.Url,
            AuthenticationType = "Windows",
            Username = server.Username,
            Password = server.Password,
            AccessToken = null,
            RefreshToken = null,
            SyncInterval = publishInterval == null || publishInterval == 60 ? null : publishInterval,
            TagRefreshInterval = null,
            DefaultRequestHeaders = null,
            Timelines = server.PublishedTimelines?.Select(t =>
                SettingsServerTimelineDto.Create(
                    new SettingsServerTimeline(t.TimelineType, t.TimelineHome))).ToArray(),
            PublishScreenshots = server.PublishScreenshots
        };
    }

    public static CyveTorSettingsServer CreateCyveTorSettingsServerFromJsonServer(SettingsServer server)
    {
        if (server == null)
        {
            return null;
        }

        // Only the URL, credentials, screenshot flag and timelines carry back; the id,
        // authentication type, tokens, intervals and headers are dropped.
        var result = new CyveTorSettingsServer
        {
            Url = server.Url,
            Username = server.Username,
            Password = server.Password,
            PublishScreenshots = server.PublishScreenshots
        };
        // Homes are copied as stored, so a null home stays null rather than becoming device.
        result.PublishedTimelines = server.Timelines?.Select(x =>
            new CyveTorSettingsServerPublishedTimeline
            {
                TimelineHome = x.Home,
                TimelineType = x.SchemaName
            }
        ).ToArray();
        return result;
    }
}
