/*
 * Hooks the plugin into the host when it is constructed: its connection provider is registered
 * under the plugin id, and its activity reader as an external timeline source.
 */
using Oblatix.CyveTor.Server.Plugins.Connections;
using Oblatix.CyveTor.Shared.Plugins;
using Oblatix.CyveTor.Shared.Timelines.ExternalSources;
using CyveTor.Server.Plugins.Zoom.DataAccess;
using CyveTor.Server.Plugins.Zoom.Settings;

namespace CyveTor.Server.Zoom;

[Plugin]
public class ZoomPlugin
{
	public const string Id = "CyveTor.Server.Zoom";

	public const string IconName = "zoom.svg";

	public ZoomPlugin(
		ConnectionRegistry pluginAppRegistry,
		TimelineSourceRegistry timelineSourceRegistry,
		ConnectionProvider connectionProvider,
		ActivityReader activityReader)
	{
		pluginAppRegistry.Register(Id, connectionProvider);
		// The reader is keyed by SettingsService.TimelineSourceName rather than by Id.
		timelineSourceRegistry.RegisterExternalSourceActivityReader(SettingsService.TimelineSourceName, activityReader);
	}
}
