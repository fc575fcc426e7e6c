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
/// What the server's mails are made with: its MVC views (the server's Startup adds them with
/// AddControllersWithViews), the English translations beside the server, and the mail images
/// (written here as tiny PNGs where the mails look for them, the web app's content folder).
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
        WriteMailImages();
    }

    private static string EmptyPluginsDir => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyvetor-test-no-plugins")).FullName;

    private static void WriteMailImages()
    {
        // A 1x1 PNG.
        var png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAQAAAC1HAwCAAAAC0lEQVR42mNkYAAAAAYAAjCB0C8AAAAASUVORK5CYII=");
        var assets = Directory.CreateDirectory(Path.Combine(Oblatix.CyveTor.Server.Web.FileServer.ContentFolder, "assets")).FullName;
        foreach (var name in new[] { "logo-with-name", "facebook", "x", "youtube", "chevron-left", "chevron-right", "tag-colored", "li-check" })
        {
            var file = Path.Combine(assets, name + ".png");
            if (!File.Exists(file))
                File.WriteAllBytes(file, png);
        }
    }
}
