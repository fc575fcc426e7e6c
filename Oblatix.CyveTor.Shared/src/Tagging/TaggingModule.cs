using Autofac;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// Registers the services that edit tag timelines' entities.
/// </summary>
public class TaggingModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TagService>().SingleInstance();
        builder.RegisterType<TagImportService>().SingleInstance();
    }
}
