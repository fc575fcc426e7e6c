/*
 * Hooks the plugin into the host when it is constructed: its ConnectionProvider is registered
 * under the plugin Id, and its ActivityReader is registered as the external timeline source named
 * by SettingsService.TimelineSourceName.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using CyveTor.Server.Plugins.GoogleCalendar.DataAccess;
using CyveTor.Server.Plugins.GoogleCalendar.Settings;

namespace CyveTor.Server.Plugins.GoogleCalendar;

[Plugin]
public class GoogleCalendarPlugin
{
    /// <summary>
    /// Also the key the controller uses to find this plugin's service provider.
    /// </summary>
    public const string Id = "CyveTor.Server.GoogleCalendar";
    public const string IconName = "google-calendar.svg";

    public GoogleCalendarPlugin(
        ConnectionRegistry pluginAppRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        ConnectionProvider connectionProvider,
        ActivityReader activityReader)
    {
        pluginAppRegistry.Register(Id, connectionProvider);
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.TimelineSourceName, activityReader);
    }
}
