namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Keeps the current tenant along the async flow.
/// </summary>
public class TenantScopeFactory(IMultitenancySettings multitenancySettings) : ITenantScopeFactory, ITenantAccessor
{
    private readonly AsyncLocal<Tenant?> _current = new();

    public Tenant Tenant => _current.Value ?? Tenant.None;

    public IDisposable Create(int userId) =>
        CreateScope(multitenancySettings.Enabled ? new Tenant(userId) : Tenant.None);

    public IDisposable CreateAll() => CreateScope(Tenant.None);

    private IDisposable CreateScope(Tenant tenant)
    {
        var previous = _current.Value;
        _current.Value = tenant;
        return new Scope(() => _current.Value = previous);
    }

    private sealed class Scope(Action restore) : IDisposable
    {
        private Action? _restore = restore;

        public void Dispose() => Interlocked.Exchange(ref _restore, null)?.Invoke();
    }
}
