using System.Text.RegularExpressions;

namespace Oblatix.CyveTor.Shared.AppSettings;

/// <summary>
/// Records changes to one scope's settings and stores them on commit, replayed on top of the
/// scope's settings as stored at that moment (so concurrent commits to other keys are kept).
/// </summary>
internal sealed partial class GlobalAppSettingsUpdater : GlobalAppSettingsSnapshot, IGlobalAppSettingsUpdater
{
    private readonly List<Func<DynamicSettings, DynamicSettings>> _changes = new();
    private readonly TimeSpan _commitTimeout;
    private DynamicSettings _pending;
    private bool _disposed;

    public GlobalAppSettingsUpdater(GlobalAppSettings appSettings, IReadOnlyList<SettingsScope> scopes, DynamicSettings? manualSettings, TimeSpan commitTimeout)
        : base(appSettings, scopes, manualSettings)
    {
        _commitTimeout = commitTimeout;
        TargetScope = TargetScopeOf(scopes);
        _pending = appSettings.GetStoredSettings(TargetScope);
    }

    public SettingsScope TargetScope { get; }

    public void Update(string path, object? value, UpdateOptions options = UpdateOptions.None)
    {
        if (options.HasFlag(UpdateOptions.ThrowIfUnsafeJsonPathsUsed) && !SafePath().IsMatch(path))
            throw new ArgumentException($"Unsafe settings path '{path}'.", nameof(path));

        var token = DynamicSettings.ToToken(value);
        if (options.HasFlag(UpdateOptions.UpdateEmptyOnly))
        {
            if (string.IsNullOrEmpty(Settings.Get(path)))
                Apply(s => string.IsNullOrEmpty(s.Get(path)) ? s.Update(path, token) : s);
        }
        else if (options.HasFlag(UpdateOptions.Merge) && token is Newtonsoft.Json.Linq.JObject)
        {
            Apply(s => s.Merge(DynamicSettings.Empty.Update(path, token)));
        }
        else
        {
            Apply(s => s.Update(path, token));
        }
    }

    public void Delete(string path, DeleteOptions options = DeleteOptions.None) => Apply(s => s.Delete(path));

    public void Merge(string json)
    {
        var other = new DynamicSettings(json);
        Apply(s => s.Merge(other));
    }

    public IReadOnlyList<string> GetAllRootKeys() => _pending.GetRootKeys().ToArray();

    public Task CommitAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var changes = _changes.ToArray();
        if (changes.Length == 0)
            return Task.CompletedTask;
        _changes.Clear();
        return AppSettings.CommitAsync(TargetScope, stored => changes.Aggregate(stored, (s, change) => change(s)), _commitTimeout, cancellationToken);
    }

    public void Dispose()
    {
        _disposed = true;
        _changes.Clear();
    }

    private void Apply(Func<DynamicSettings, DynamicSettings> change)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _changes.Add(change);
        _pending = change(_pending);
        Settings = AppSettings.Compose(Scopes, TargetScope, _pending, ManualSettings);
    }

    [GeneratedRegex(@"^[A-Za-z0-9_\-]+(\.[A-Za-z0-9_\-]+)*$")]
    private static partial Regex SafePath();
}
