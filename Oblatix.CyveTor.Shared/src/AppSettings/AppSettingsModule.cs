using Autofac;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Once the container is built, gives the registered <see cref="GlobalAppSettings"/> the
/// registered <see cref="ISettingsScopesAccessor"/> (the current user's settings scopes), so that
/// snapshots taken without scopes inside a request read that user's settings.
/// </summary>
public class AppSettingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterBuildCallback(scope =>
        {
            if (scope.TryResolve<GlobalAppSettings>(out var appSettings) &&
                scope.TryResolve<ISettingsScopesAccessor>(out var scopesAccessor))
            {
                appSettings.ScopesAccessor = scopesAccessor;
            }
        });
    }
}
