/*
 * Stores the client context in an async-local slot that starts as null. Create opens a scope
 * holding a value and returns its disposable. Context throws while no value is set, so HasValue
 * lets callers test first.
 */
using Oblatix.CyveTor.Shared;

namespace Oblatix.CyveTor.Server.Client;

public class ClientContextAccessor : IClientContextScopeFactory, IClientContextAccessor
{
    public ClientContext Context => _accessor.Value ?? throw new InvalidOperationException("Client context not set");
    public bool HasValue => _accessor.Value != null;

    public IDisposable Create(ClientContext clientContext)
    {
        return _accessor.CreateScope(clientContext);
    }

    private readonly AsyncLocalAccessor<ClientContext?> _accessor = new(() => null);
}
