namespace Oblatix.CyveTor.Shared.StartupServices;

/// <summary>
/// The ordered list of startup services; they are started in the order they were added.
/// </summary>
public interface IStartupServiceRegistry
{
    IReadOnlyList<Type> ServiceTypes { get; }

    IStartupServiceRegistry Add<TService>() where TService : IStartupService;

    IStartupServiceRegistry Add(Type serviceType);
}
