namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The settings of <see cref="GlobalAppSettings"/> for some scopes, composed once when taken.
/// </summary>
internal class GlobalAppSettingsSnapshot : IGlobalAppSettingsSnapshot
{
    protected readonly GlobalAppSettings AppSettings;
    private DynamicSettings _settings;

    public GlobalAppSettingsSnapshot(GlobalAppSettings appSettings, IReadOnlyList<SettingsScope> scopes, DynamicSettings? manualSettings = null)
    {
        AppSettings = appSettings;
        Scopes = scopes;
        ManualSettings = manualSettings;
        _settings = appSettings.Compose(scopes, manualSettings: manualSettings);
    }

    protected DynamicSettings? ManualSettings { get; }

    public IReadOnlyList<SettingsScope> Scopes { get; }

    protected DynamicSettings Settings
    {
        get => _settings;
        set => _settings = value;
    }

    public T Get<T>(string path) => _settings.Get<T>(path);

    public string? Get(string path) => _settings.Get(path);

    public T[] GetArray<T>(string path) => _settings.Get<T[]>(path) ?? [];

    public bool CanUpdate(string path) => AppSettings.HasSourceUpdater;

    public DynamicSettings GetDynamicSettings() => _settings;

    protected static SettingsScope TargetScopeOf(IReadOnlyList<SettingsScope> scopes) =>
        scopes.Count == 0 ? SettingsScope.Global : scopes[^1];
}
