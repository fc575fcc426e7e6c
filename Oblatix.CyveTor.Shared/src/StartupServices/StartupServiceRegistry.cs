namespace Oblatix.CyveTor.Shared.StartupServices;

public class StartupServiceRegistry : IStartupServiceRegistry
{
    private readonly List<Type> _serviceTypes = new();

    public IReadOnlyList<Type> ServiceTypes => _serviceTypes;

    public IStartupServiceRegistry Add<TService>() where TService : IStartupService => Add(typeof(TService));

    public IStartupServiceRegistry Add(Type serviceType)
    {
        if (!typeof(IStartupService).IsAssignableFrom(serviceType))
            throw new ArgumentException($"{serviceType} is not an {nameof(IStartupService)}.", nameof(serviceType));
        // A service added twice would be started twice; the first position wins.
        if (!_serviceTypes.Contains(serviceType))
            _serviceTypes.Add(serviceType);
        return this;
    }
}
