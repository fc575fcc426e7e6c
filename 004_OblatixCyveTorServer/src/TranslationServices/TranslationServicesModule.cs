/*
 * Registers the translation services with Autofac. The directory provider, the cache and the
 * languages enumerator are shared singletons, while TranslationService keeps Autofac's default
 * lifetime of a new instance per resolve.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationServicesModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<TranslationDirProvider>()
            .As<ITranslationDirProvider>()
            .SingleInstance();

        builder.RegisterType<TranslationService>();

        builder
            .RegisterType<TranslationCache>()
            .SingleInstance();

        builder
            .RegisterType<LanguagesEnumerator>()
            .SingleInstance();
    }
}
