namespace Oblatix.CyveTor.Server;

/// <summary>
/// A service provider whose owner disposes it, and with it the services it made.
/// </summary>
public interface IDisposableServiceProvider : IServiceProvider, IDisposable
{
}
