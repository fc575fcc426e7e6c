using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Reads "multitenancy.enabled" from the global settings on every call.
/// </summary>
public class MultitenancySettings(GlobalAppSettings appSettings) : IMultitenancySettings
{
    public bool Enabled => appSettings.GetSnapshotForGlobalScope().MultitenancyEnabled();
}
