using System.Reactive.Subjects;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// The application's settings, read through snapshots and written through updaters.
/// A snapshot layers, from bottom to top: the defaults, the read-only sources in the order they
/// were added (a later one overrides an earlier one), then the writable source (in the server the
/// database): its global settings, then the settings of each of the snapshot's scopes.
/// </summary>
public class GlobalAppSettings
{
    public const string SettingsFileName = "settings.json";

    private readonly object _sync = new();
    private readonly List<ISettingsSource> _readOnlySources = new();
    private readonly Subject<SettingsScope> _scopeUpdated = new();
    private readonly List<Action<IGlobalAppSettingsSnapshot>> _subscribers = new();
    private readonly SemaphoreSlim _commitLock = new(1, 1);
    private ISettingsSourceUpdater? _sourceUpdater;
    private ReadOnlyLayers? _readOnlyLayers;

    /// <summary>
    /// Settings with the built-in defaults only.
    /// </summary>
    public GlobalAppSettings()
        : this(DefaultAppSettings.Create())
    {
    }

    public GlobalAppSettings(DynamicSettings defaults)
    {
        Defaults = defaults;
    }

    /// <summary>
    /// The built-in defaults, below every source.
    /// </summary>
    public DynamicSettings Defaults { get; }

    /// <summary>
    /// Gives the current request's scopes to <see cref="GetSnapshot"/> and
    /// <see cref="GetUpdaterAsync(CancellationToken)"/> when they are called without scopes.
    /// </summary>
    public ISettingsScopesAccessor? ScopesAccessor { get; set; }

    /// <summary>
    /// Tells which scope was just written (after each commit; the global scope also when the
    /// writable source is set).
    /// </summary>
    public IObservable<SettingsScope> ScopeUpdatedObservable => _scopeUpdated;

    public bool HasSourceUpdater => _sourceUpdater is not null;

    /// <summary>
    /// How long a commit waits for the commit before it.
    /// </summary>
    public TimeSpan CommitTimeout { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The application's settings: the defaults, then the settings file (settings.json in
    /// <see cref="Paths.ApplicationDir"/>), read again when it changes.
    /// </summary>
    public static GlobalAppSettings Create()
    {
        var appSettings = Create(Path.Combine(Paths.ApplicationDir, SettingsFileName));
        ServiceUrls.Settings = appSettings;
        return appSettings;
    }

    public static GlobalAppSettings Create(string settingsFilePath)
    {
        var appSettings = new GlobalAppSettings();
        appSettings.AddReadOnlySource(new FileSettingsSource(settingsFilePath));
        return appSettings;
    }

    public void AddReadOnlySource(ISettingsSource source)
    {
        lock (_sync)
        {
            _readOnlySources.Add(source);
        }

        Notify(SettingsScope.Global);
    }

    /// <summary>
    /// Sets the writable source (null removes it); its stored settings lie above the read-only
    /// sources, and updaters commit into it.
    /// </summary>
    public void SetSourceUpdater(ISettingsSourceUpdater? sourceUpdater)
    {
        lock (_sync)
        {
            _sourceUpdater = sourceUpdater;
        }

        Notify(SettingsScope.Global);
    }

    /// <summary>
    /// A snapshot for the given scopes. Without scopes, the current request's scopes are used
    /// (when there are any), otherwise the global settings. <paramref name="notifyMigrationRequired"/>
    /// has nothing to notify here: no stored setting waits for a migration.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshot(IEnumerable<SettingsScope>? scopes = null, bool notifyMigrationRequired = true) =>
        new GlobalAppSettingsSnapshot(this, ResolveScopes(scopes));

    /// <summary>
    /// A snapshot of the global settings alone, whatever the current request's scopes.
    /// </summary>
    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope(IEnumerable<SettingsScope>? scopes = null, bool notifyMigrationRequired = false) =>
        GetSnapshot(scopes ?? [], notifyMigrationRequired);

    /// <summary>
    /// An updater of the current request's scope (the global scope when there is none).
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken) =>
        GetUpdaterAsync(null, null, cancellationToken);

    /// <summary>
    /// An updater of the last of the scopes (the global scope when there are none); without
    /// scopes the current request's scopes are used. <paramref name="allManualSettings"/>, when
    /// given, stands in for the read-only sources (the settings set by hand) in what the updater
    /// reads.
    /// </summary>
    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(
        IEnumerable<SettingsScope>? scopes = null,
        DynamicSettings? allManualSettings = null,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolved = ResolveScopes(scopes);
        IGlobalAppSettingsUpdater updater = new GlobalAppSettingsUpdater(this, resolved, allManualSettings, CommitTimeout);
        return Task.FromResult(updater);
    }

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync([], null, cancellationToken);

    /// <summary>
    /// Calls the action with the global settings after every change, until the returned object is
    /// disposed.
    /// </summary>
    public IDisposable Subscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
    {
        lock (_sync)
        {
            _subscribers.Add(onChanged);
        }

        return new Unsubscriber(() =>
        {
            lock (_sync)
            {
                _subscribers.Remove(onChanged);
            }
        });
    }

    /// <summary>
    /// The layered settings for the scopes, without pending changes.
    /// </summary>
    internal DynamicSettings Compose(IReadOnlyList<SettingsScope> scopes, SettingsScope? replacedScope = null, DynamicSettings? replacement = null, DynamicSettings? manualSettings = null)
    {
        ISettingsSource[] readOnlySources;
        ISettingsSourceUpdater? sourceUpdater;
        lock (_sync)
        {
            readOnlySources = _readOnlySources.ToArray();
            sourceUpdater = _sourceUpdater;
        }

        var settings = manualSettings is not null
            ? Defaults.Merge(manualSettings)
            : ComposeReadOnlyLayers(readOnlySources);

        foreach (var scope in scopes.Prepend(SettingsScope.Global).Distinct())
        {
            var layer = scope == replacedScope
                ? replacement!
                : sourceUpdater?.GetSettings(scope) ?? DynamicSettings.Empty;
            settings = settings.Merge(layer);
        }

        return settings;
    }

    /// <summary>
    /// The defaults with the read-only sources over them; kept while every source gives the same
    /// settings instance as before (the settings file gives a new one only when it changed).
    /// </summary>
    private DynamicSettings ComposeReadOnlyLayers(ISettingsSource[] readOnlySources)
    {
        var layers = readOnlySources.Select(source => source.GetSettings(SettingsScope.Global)).ToArray();
        var cached = _readOnlyLayers;
        if (cached is not null && cached.Layers.Length == layers.Length &&
            cached.Layers.Zip(layers).All(pair => ReferenceEquals(pair.First, pair.Second)))
        {
            return cached.Settings;
        }

        var settings = layers.Aggregate(Defaults, (composed, layer) => composed.Merge(layer));
        _readOnlyLayers = new ReadOnlyLayers(layers, settings);
        return settings;
    }

    internal DynamicSettings GetStoredSettings(SettingsScope scope)
    {
        ISettingsSourceUpdater? sourceUpdater;
        lock (_sync)
        {
            sourceUpdater = _sourceUpdater;
        }

        return sourceUpdater?.GetSettings(scope) ?? DynamicSettings.Empty;
    }

    /// <summary>
    /// Applies the changes to the scope's current stored settings and stores them, one commit at
    /// a time, then tells the subscribers.
    /// </summary>
    internal async Task CommitAsync(SettingsScope scope, Func<DynamicSettings, DynamicSettings> applyChanges, TimeSpan timeout, CancellationToken cancellationToken)
    {
        if (!await _commitLock.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException("Timed out waiting to store the settings.");
        try
        {
            ISettingsSourceUpdater sourceUpdater;
            lock (_sync)
            {
                sourceUpdater = _sourceUpdater
                    ?? throw new InvalidOperationException("The settings can't be stored: no writable settings source is set (the database is not initialized).");
            }

            // A source shared by several servers refuses a write over settings that changed since
            // it read them (and reads them again); the changes are then replayed on the new ones.
            for (var attempt = 1; ; attempt++)
            {
                var updated = applyChanges(sourceUpdater.GetSettings(scope));
                try
                {
                    await sourceUpdater.SaveSettingsAsync(scope, updated, cancellationToken).ConfigureAwait(false);
                    break;
                }
                catch (System.Data.DBConcurrencyException) when (attempt < 3)
                {
                }
            }
        }
        finally
        {
            _commitLock.Release();
        }

        Notify(scope);
    }

    private void Notify(SettingsScope scope)
    {
        _scopeUpdated.OnNext(scope);

        Action<IGlobalAppSettingsSnapshot>[] subscribers;
        lock (_sync)
        {
            subscribers = _subscribers.ToArray();
        }

        if (subscribers.Length == 0)
            return;

        var snapshot = GetSnapshotForGlobalScope();
        foreach (var subscriber in subscribers)
        {
            try
            {
                subscriber(snapshot);
            }
            catch (Exception exception)
            {
                // One failing subscriber must not keep the others from hearing of the change.
                Logging.ApplicationLog.WriteError(exception);
            }
        }
    }

    private SettingsScope[] ResolveScopes(IEnumerable<SettingsScope>? scopes)
    {
        if (scopes is not null)
            return scopes.Where(s => !s.IsGlobal).ToArray();
        if (ScopesAccessor?.Scopes is { } current)
            return current.Where(s => !s.IsGlobal).ToArray();
        return [];
    }

    private sealed record ReadOnlyLayers(DynamicSettings[] Layers, DynamicSettings Settings);

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
