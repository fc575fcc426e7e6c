/*
 * Collects assemblies, modules, existing instances and builder callbacks through chained With*
 * calls, then Configure builds an Autofac container from them and wraps it as an IServiceProvider.
 * The With* methods only record their input, and nothing is applied until Configure runs.
 */
namespace Oblatix.CyveTor.Server.Web;

using Autofac;
using Autofac.Extensions.DependencyInjection;
using Assembly = System.Reflection.Assembly;

public partial class AutofacConfigurator
{
    private readonly List<Assembly> _assemblies = new();
    private readonly List<Module> _modules = new();
    /// <summary>
    /// The instance itself is the key, so adding the same object twice merges its service types
    /// into one list instead of adding a second entry.
    /// </summary>
    private readonly Dictionary<object, List<Type>> _instances = new();
    private readonly List<Action<ContainerBuilder>> _registrations = new();

    public AutofacConfigurator WithAssembly(Assembly assembly)
    {
        // Duplicate assemblies throw, while modules and registrations may be added more than once.
        if (_assemblies.Contains(assembly))
        {
            throw new InvalidOperationException($"Assembly {assembly} already added.");
        }

        _assemblies.Add(assembly);
        return this;
    }

    public AutofacConfigurator WithModule(Module module)
    {
        _modules.Add(module);
        return this;
    }

    public AutofacConfigurator WithInstance(object instance)
    {
        return WithInstance(instance, new[] { instance.GetType() });
    }

    public AutofacConfigurator WithInstance<TService>(object instance)
    {
        return WithInstance(instance, new[] { typeof(TService) });
    }

    public AutofacConfigurator WithInstance(object instance, params Type[] serviceTypes)
    {
        if (instance == null)
        {
            throw new ArgumentNullException(nameof(instance));
        }

        if (!_instances.TryGetValue(instance, out var types))
        {
            types = new List<Type>();
            _instances.Add(instance, types);
        }

        types.AddRange(serviceTypes);

        return this;
    }

    public AutofacConfigurator WithRegistration(Action<ContainerBuilder> registration)
    {
        _registrations.Add(registration);
        return this;
    }

    public IServiceProvider Configure()
    {
        var builder = new ContainerBuilder();

        IContainer? container = null;
        // The lambda captures the local, which stays null until Build returns, so whatever
        // receives it must call it only after the container exists.
        ConfigureBuilder(builder, () => container!);

        container = builder.Build();

        return new AutofacServiceProvider(container);
    }
}
