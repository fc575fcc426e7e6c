/*
 * Registers tagging validation with Autofac. The service lives per lifetime scope, while both
 * caches are single instances, so cached tags outlive each scope.
 */
using Autofac;

namespace Oblatix.CyveTor.Server.ServerTagging.Validation;

public static class ServerTaggingValidationConfigurationExtensions
{
    public static ContainerBuilder RegisterServerTaggingValidation(this ContainerBuilder builder)
    {
        builder.RegisterType<ApprovedTagsService>().InstancePerLifetimeScope();
        builder.RegisterType<ApprovedTagsContainerCache>().SingleInstance();
        builder.RegisterType<ApprovedTagsCache>().SingleInstance();

        return builder;
    }
}
