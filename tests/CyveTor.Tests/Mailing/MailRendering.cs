using System.Diagnostics;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Oblatix.CyveTor.Server.Mailing;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;
using Oblatix.CyveTor.Server.TranslationServices;
using Oblatix.CyveTor.Shared.AppSettings;

namespace CyveTor.Tests.Mailing;

/// <summary>
/// What the server's mails are made with, for the tests that keep the mails in memory: its MVC
/// views (the server's Startup adds them with AddControllersWithViews) and the English translations
/// beside the server. The mail job tests send through the whole server (MailServer).
/// </summary>
public static class MailRendering
{
    public static void RegisterMailRendering(this ContainerBuilder builder)
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton(new DiagnosticListener("Microsoft.AspNetCore"));
        services.AddSingleton<DiagnosticSource>(sp => sp.GetRequiredService<DiagnosticListener>());
        services.AddControllersWithViews().AddApplicationPart(typeof(RazorViewToStringRenderer).Assembly);
        builder.Populate(services);
        builder.RegisterType<RazorViewToStringRenderer>().SingleInstance();
        builder.RegisterType<MjmlToHtmlRenderer>().SingleInstance();
        builder.RegisterType<MailGenerator>().InstancePerLifetimeScope();
        builder.Register(c => new TranslationService(new TranslationDirProvider(c.Resolve<GlobalAppSettings>(), new PluginManager(EmptyPluginsDir)), c.Resolve<GlobalAppSettings>())).SingleInstance();
        builder.RegisterType<TranslationCache>().SingleInstance();
    }

    private static string EmptyPluginsDir => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvetor-test-no-plugins")).FullName;
}
