/*
 * Registers the translation services with Autofac. The folder provider, cache and
 * LanguagesEnumerator are single instances, while TranslationService is created per dependency, so
 * the singleton cache keeps the one TranslationService it was given.
 */
using Autofac;
using Oblatix.CyveTor.Server.Controllers.WebSite.Admin.Settings.General;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationServicesModule : Module
{
  protected override void Load(ContainerBuilder builder)
  {
    builder
      .RegisterType<TranslationDirProvider>()
      .As<ITranslationDirProvider>()
      .SingleInstance();
    builder
      .RegisterType<TranslationService>();
    builder
      .RegisterType<TranslationCache>()
      .SingleInstance();
    builder
      .RegisterType<LanguagesEnumerator>()
      .SingleInstance();
  }
}
