namespace Oblatix.CyveTor.Server.Plugins.Connections;

/// <summary>
/// A plugin's connections as the connection pages list them.
/// </summary>
public interface IConnectionProvider
{
    Connection[] GetConnections(ConnectionContext context);

    ConnectionType[] GetConnectionTypes(ConnectionContext context);

    OnboardingConnection GetHelpConnection(ConnectionContext context);
}
