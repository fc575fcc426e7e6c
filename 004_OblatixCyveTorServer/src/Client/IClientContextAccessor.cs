namespace Oblatix.CyveTor.Server.Client;

/// <summary>
/// Exposes the ClientContext for whatever scope is currently active.
/// </summary>
public interface IClientContextAccessor
{
    ClientContext Context { get; }
}

/// <summary>
/// Opens a scope for a ClientContext; disposing the returned handle ends that scope.
/// </summary>
public interface IClientContextScopeFactory
{
    IDisposable Create(ClientContext clientContext);
}
