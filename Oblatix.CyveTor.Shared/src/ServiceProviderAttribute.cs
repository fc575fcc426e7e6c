namespace Oblatix.CyveTor.Shared;

/// <summary>
/// Marks a class as the provider of a service for one key (for example a resource type); see
/// Ioc.Autofac.ServiceProviderRegistrationExtensions.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
public sealed class ServiceProviderAttribute : Attribute
{
    public ServiceProviderAttribute(object key)
    {
        Key = key;
    }

    public object Key { get; }
}
