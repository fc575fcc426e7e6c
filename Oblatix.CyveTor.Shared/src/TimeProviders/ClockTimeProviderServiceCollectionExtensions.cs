using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Oblatix.CyveTor.Shared.TimeProviders;

public static class ClockTimeProviderServiceCollectionExtensions
{
    /// <summary>Registers <see cref="TimeProvider"/> as the program's <see cref="Clock"/>.</summary>
    public static IServiceCollection AddClockTimeProvider(this IServiceCollection services)
    {
        services.Replace(ServiceDescriptor.Singleton<TimeProvider>(ClockTimeProvider.Instance));
        return services;
    }
}
