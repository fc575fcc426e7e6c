/*
 * Lists the folders that translation files are read from. These are the Translations folder of
 * each enabled plugin that has one, followed by the main folder, which comes from settings or else
 * ApplicationDir/Translations.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

namespace Oblatix.CyveTor.Server.TranslationServices;

public class TranslationDirProvider : ITranslationDirProvider
{
  private readonly PluginManager _pluginManager;
  private readonly Lazy<string> _dir;

  public TranslationDirProvider(GlobalAppSettings appSettings, PluginManager pluginManager)
  {
    _pluginManager = pluginManager;
    // Lazy resolves the main folder once, so a later change to the configured path isn't seen.
    // Unlike the plugin folders, it is not checked for existence.
    _dir = new Lazy<string>(() =>
      appSettings.GetSnapshot().GetTranslationsPath() ??
      Path.Combine(Paths.ApplicationDir, "Translations"));
  }

  public string[] GetDirs() => _pluginManager
    .GetInstalledPlugins()
    .Where(p => p.State == PluginState.Enabled)
    .Select(p => Path.Combine(p.RootDir, "Translations"))
    .Where(Directory.Exists)
    .Append(_dir.Value)
    .ToArray();
}
