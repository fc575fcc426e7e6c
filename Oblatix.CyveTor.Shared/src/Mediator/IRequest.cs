namespace Oblatix.CyveTor.Shared.Mediator;

/// <summary>
/// A request that the mediator sends to its one handler, which answers with a TResponse.
/// </summary>
public interface IRequest<out TResponse>
{
}

/// <summary>
/// A request whose handler answers with nothing (Unit).
/// </summary>
public interface IRequest : IRequest<Unit>
{
}
