/*
 * Fills the view-properties registry at startup with display settings for known timeline types.
 * Environment entries give a translation key, an editor id with order changes off, and display
 * orders 1 to 4; timeline entries give display orders 1 to 4 by type. StopAsync has nothing to
 * undo.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.DeviceInformation;
using Oblatix.CyveTor.Shared.StartupServices;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

public class RegisterTimelineViewPropertiesStartupService(ITimelineViewPropertiesRegistry timelineViewPropertiesRegistry,
    GlobalAppSettings globalAppSettings) : IStartupService
{
    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        // The environment id read here is captured by the Tag and AutoTag predicates, so those two
        // match only timelines of the environment current at startup; a Tag timeline from another
        // environment falls through to EnvironmentViewProperties.Default.
        var snapshot = globalAppSettings.GetSnapshot();
        var deviceInfo = snapshot.GetEnvironment();

        timelineViewPropertiesRegistry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == ChangeLogSchemas.Tag.Type.Name && key.EnvironmentId == deviceInfo.EnvironmentId,
            new EnvironmentViewProperties("CyveTor/Tags", new EnvironmentEditorProperties("Tags", false), 1));
        timelineViewPropertiesRegistry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == ChangeLogSchemas.AutoTag.Type.Name && key.EnvironmentId == deviceInfo.EnvironmentId,
            new EnvironmentViewProperties("CyveTor/AutoTags", new EnvironmentEditorProperties(
                "AutoTags", false), 2));
        // Productivity and Categories match on type name alone, so every environment with these
        // timeline types shares orders 3 and 4.
        timelineViewPropertiesRegistry.RegisterEnvironmentViewProperties(key => key.TimelineType == "CyveTor/Productivity",
            new EnvironmentViewProperties("CyveTor/Productivity", new EnvironmentEditorProperties(
                "Productivity", false), 3));
        timelineViewPropertiesRegistry.RegisterEnvironmentViewProperties(
            key => key.TimelineType == "CyveTor/Categories",
            new EnvironmentViewProperties("CyveTor/Categories", new EnvironmentEditorProperties(
                "Categories", false), 4));

        // Timeline entries ignore the environment id: any Tag timeline gets order 1, ComputerUsage
        // 2, Application 3, Document 4, and other types a null order.
        timelineViewPropertiesRegistry.RegisterTimelineViewProperties(
            key => key.TimelineType == ChangeLogSchemas.Tag.Type.Name,
            new TimelineViewProperties(1));
        timelineViewPropertiesRegistry.RegisterTimelineViewProperties(
            key => key.TimelineType == ChangeLogSchemas.ComputerUsage.Type.Name,
            new TimelineViewProperties(2));
        timelineViewPropertiesRegistry.RegisterTimelineViewProperties(
            key => key.TimelineType == ChangeLogSchemas.Application.Type.Name,
            new TimelineViewProperties(3));
        timelineViewPropertiesRegistry.RegisterTimelineViewProperties(
            key => key.TimelineType == ChangeLogSchemas.Document.Type.Name,
            new TimelineViewProperties(4)
        );

        return Task.FromResult(StartupServiceStartResult.Started);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(true);
    }
}
