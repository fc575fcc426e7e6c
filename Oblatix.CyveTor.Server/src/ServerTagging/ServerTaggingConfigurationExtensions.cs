/*
 * Registers the two timeline services and the tag timeline reader as container-wide single
 * instances, then adds the validation registrations and returns that builder so calls can be
 * chained.
 */
using Autofac;
using Oblatix.CyveTor.Server.ServerTagging.Validation;
using Oblatix.CyveTor.Shared.Tagging;

namespace Oblatix.CyveTor.Server.ServerTagging;

public static class ServerTaggingConfigurationExtensions
{
    public static ContainerBuilder RegisterServerTagging(this ContainerBuilder builder)
    {
        builder.RegisterType<ServerTagTimelineService>()
               .SingleInstance();

        builder.RegisterType<ServerAutoTagTimelineService>()
               .SingleInstance();

        builder.RegisterType<TagTimelineReader>()
               .As<ITagTimelineReader>()
               .SingleInstance();

        return builder.RegisterServerTaggingValidation();
    }
}
