using Autofac;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.StartEnd;

/// <summary>
/// Registers StartEndService with Autofac as a single instance, shared by everything that resolves
/// it.
/// </summary>
public class StartEndModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<StartEndService>().SingleInstance();
    }
}
