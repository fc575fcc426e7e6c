namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// A plugin's entry on the connections configuration page; null when it has none.
/// </summary>
public interface IConnectionConfigurationProvider
{
    Connection? GetConnectionConfiguration(ConnectionContext context);
}
