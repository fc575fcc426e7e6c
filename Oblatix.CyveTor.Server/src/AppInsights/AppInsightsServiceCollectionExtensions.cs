using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.CyveTor.Server.AppInsights;

public static class AppInsightsServiceCollectionExtensions
{
    /// <summary>
    /// The configuration section of the sampling settings that ConfigureAppInsights applies.
    /// </summary>
    public const string SamplingSectionName = "ApplicationInsights:Sampling";

    /// <summary>
    /// Adds Application Insights telemetry from the configuration (ApplicationInsights:ConnectionString);
    /// without a connection string nothing is sent. Live metrics are off; sampling is set by
    /// ConfigureAppInsights from the ApplicationInsights:Sampling section.
    /// </summary>
    public static IServiceCollection AddAppInsights(this IServiceCollection services, IConfiguration configuration)
    {
        services.AddApplicationInsightsTelemetry(new ApplicationInsightsServiceOptions
        {
            ConnectionString = configuration["ApplicationInsights:ConnectionString"],
            EnableQuickPulseMetricStream = false,
            EnableAdaptiveSampling = false,
            EnableHeartbeat = false,
            // These two ask the cloud host's metadata address, which is no address of this machine.
            EnableAzureInstanceMetadataTelemetryModule = false,
            EnableAppServicesHeartbeatTelemetryModule = false,
        });
        services.Configure<AppInsightsSamplingSettings>(configuration.GetSection(SamplingSectionName));
        return services;
    }
}
