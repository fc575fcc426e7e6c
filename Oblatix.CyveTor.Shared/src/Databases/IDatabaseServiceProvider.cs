using Autofac;

namespace Oblatix.CyveTor.Shared.Databases;

/// <summary>
/// Registers the services of one database type for one provider; found in storage plugins by
/// its DatabaseServiceProviderAttribute.
/// </summary>
public interface IDatabaseServiceProvider
{
    void RegisterServices(ContainerBuilder builder);
}
