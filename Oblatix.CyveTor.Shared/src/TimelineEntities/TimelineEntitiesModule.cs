using Autofac;

namespace Oblatix.CyveTor.Shared.TimelineEntities;

public class TimelineEntitiesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<ActivityService>().SingleInstance();
        builder.RegisterType<Tags.Labels.GroupService>().SingleInstance();
        builder.RegisterType<UiHandlers.Shared.AddTagDialog.RecentTagsReader>().SingleInstance();
    }
}
