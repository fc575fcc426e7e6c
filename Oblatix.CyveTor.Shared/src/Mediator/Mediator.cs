using System.Collections.Concurrent;
using System.Reflection;
using Autofac;

namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// Resolves the handler of a request from the lifetime scope it lives in (the web request's scope
/// in the server) and calls it.
/// </summary>
public class Mediator : IMediator
{
    private static readonly ConcurrentDictionary<Type, HandlerInfo> HandlerInfos = new();
    private readonly ILifetimeScope _lifetimeScope;

    public Mediator(ILifetimeScope lifetimeScope)
    {
        _lifetimeScope = lifetimeScope;
    }

    public async Task<TResponse> SendAsync<TResponse>(IRequest<TResponse> request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        return (TResponse)await SendAsync((object)request, cancellationToken).ConfigureAwait(false);
    }

    public async Task<object> SendAsync(object request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        var info = HandlerInfos.GetOrAdd(request.GetType(), CreateHandlerInfo);
        if (!_lifetimeScope.TryResolve(info.HandlerType, out var handler))
            throw new InvalidOperationException($"No handler registered for request {request.GetType().Name}.");

        Task task;
        try
        {
            task = (Task)info.Handle.Invoke(handler, [request, cancellationToken])!;
        }
        catch (TargetInvocationException ex) when (ex.InnerException is not null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        await task.ConfigureAwait(false);
        return info.Result.GetValue(task)!;
    }

    private static HandlerInfo CreateHandlerInfo(Type requestType)
    {
        var responseTypes = requestType.GetInterfaces()
            .Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRequest<>))
            .Select(i => i.GetGenericArguments()[0])
            .ToArray();
        if (responseTypes.Length != 1)
            throw new InvalidOperationException($"{requestType.Name} is not a request with one response type.");

        var handlerType = typeof(IRequestHandler<,>).MakeGenericType(requestType, responseTypes[0]);
        var handle = handlerType.GetMethod(nameof(IRequestHandler<IRequest<Unit>, Unit>.Handle))!;
        var result = typeof(Task<>).MakeGenericType(responseTypes[0]).GetProperty(nameof(Task<object>.Result))!;
        return new HandlerInfo(handlerType, handle, result);
    }

    private record HandlerInfo(Type HandlerType, MethodInfo Handle, PropertyInfo Result);
}
