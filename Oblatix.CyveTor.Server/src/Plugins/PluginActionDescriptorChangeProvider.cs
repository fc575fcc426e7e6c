/*
 * Lets MVC rebuild its action list on demand. NotifyChanged cancels the current source, which
 * fires the token MVC holds, and each GetChangeToken call disposes the old source and hands out a
 * token from a fresh one.
 */
using System.Threading;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.Primitives;

namespace Oblatix.CyveTor.Server.Plugins;

public class PluginActionDescriptorChangeProvider : IActionDescriptorChangeProvider
{
    private CancellationTokenSource _tokenSource = new();

    public PluginActionDescriptorChangeProvider()
    {
    }

    public void NotifyChanged()
    {
        _tokenSource.Cancel();
    }

    public IChangeToken GetChangeToken()
    {
        _tokenSource?.Dispose();
        _tokenSource = new CancellationTokenSource();

        var token = new CancellationChangeToken(_tokenSource.Token);
        return token;
    }
}
