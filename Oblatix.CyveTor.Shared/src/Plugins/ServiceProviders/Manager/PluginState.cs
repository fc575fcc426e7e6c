namespace Oblatix.CyveTor.Shared.Plugins.ServiceProviders.Manager;

/// <summary>
/// Enabled and Active are one state under two names (callers use both): installed, switched on
/// and loaded when its service type is loaded.
/// </summary>
public enum PluginState
{
    Disabled = 0,
    Enabled = 1,
    Active = Enabled
}
