/*
 * Hooks the plugin into the host when it is constructed. The connection provider is registered
 * under the plugin Id so the host can list its connections. The activity reader is registered as
 * an external timeline source under SettingsService.TimelineSourceName.
 */
using CyveTor.Server.Plugins.Office365Calendar.Authentication;
using CyveTor.Server.Plugins.Office365Calendar.DataAccess;
using CyveTor.Server.Plugins.Office365Calendar.Settings;
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Server.Plugins.Connections.Forms;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using Microsoft.Extensions.DependencyInjection;

namespace CyveTor.Server.Plugins.Office365Calendar;

[Plugin]
public class Office365CalendarPlugin
{
    /// <summary>
    /// The same Id selects the plugin's service provider in the controller and is the key for its
    /// onboarding entry.
    /// </summary>
    public const string Id = "CyveTor.Server.Office365Calendar";
    public const string IconName = "office-365-calendar.svg";

    public Office365CalendarPlugin(ConnectionRegistry pluginAppRegistry,
        TimelineSourceRegistry timelineSourceRegistry,
        ConnectionProvider connectionProvider,
        ActivityReader activityReader)
    {
        pluginAppRegistry.Register(Id, connectionProvider);
        timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.TimelineSourceName, activityReader);
    }
}
