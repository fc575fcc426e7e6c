namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface ITenantScopeFactory
{
    /// <summary>
    /// Makes the user the current tenant until disposed (with multitenancy; otherwise the scope
    /// has no tenant).
    /// </summary>
    IDisposable Create(int userId);

    /// <summary>
    /// A scope without tenant, seeing every tenant's data, until disposed.
    /// </summary>
    IDisposable CreateAll();
}
