using System.Collections.Concurrent;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Settings held in memory: given once as global settings (read-only use), or written per scope
/// when used as the source updater.
/// </summary>
public class MemorySettingsSource : ISettingsSourceUpdater
{
    private readonly ConcurrentDictionary<SettingsScope, DynamicSettings> _settings = new();

    public MemorySettingsSource()
    {
    }

    public MemorySettingsSource(DynamicSettings globalSettings)
    {
        _settings[SettingsScope.Global] = globalSettings;
    }

    public DynamicSettings GetSettings(SettingsScope scope) =>
        _settings.TryGetValue(scope, out var settings) ? settings : DynamicSettings.Empty;

    public Task SaveSettingsAsync(SettingsScope scope, DynamicSettings settings, CancellationToken cancellationToken)
    {
        if (settings.IsEmpty)
            _settings.TryRemove(scope, out _);
        else
            _settings[scope] = settings;
        return Task.CompletedTask;
    }
}
