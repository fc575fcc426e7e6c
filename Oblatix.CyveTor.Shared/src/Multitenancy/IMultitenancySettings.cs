namespace Oblatix.CyveTor.Shared.Multitenancy;

public interface IMultitenancySettings
{
    /// <summary>
    /// Whether every user is a tenant with data and settings of their own ("multitenancy.enabled").
    /// </summary>
    bool Enabled { get; }
}
