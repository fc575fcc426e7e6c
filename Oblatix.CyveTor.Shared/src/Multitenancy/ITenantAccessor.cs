namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface ITenantAccessor
{
    /// <summary>
    /// The tenant of the current scope; <see cref="Tenant.None"/> outside any scope.
    /// </summary>
    Tenant Tenant { get; }
}
