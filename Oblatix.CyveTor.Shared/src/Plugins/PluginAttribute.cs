namespace Oblatix.CyveTor.Shared.Plugins;

/// <summary>
/// Marks the one class of a server plugin that is built when the plugin loads; its constructor
/// registers the plugin's parts (connections, tag sources, schedulers).
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class PluginAttribute : Attribute
{
}
