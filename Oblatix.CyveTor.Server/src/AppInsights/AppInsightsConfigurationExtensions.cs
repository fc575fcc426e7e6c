/*
 * Installs Application Insights sampling on the server's default telemetry sink, driven by the
 * bound AppInsightsSamplingSettings options. When a percentage between 0 and 100 is set, it can
 * add an ExtendedSamplingTelemetryProcessor ahead of the standard sampling processor. It then
 * builds the processor chain and logs the settings as JSON. Otherwise the app builder is returned
 * untouched.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Oblatix.CyveTor.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
    [SuppressMessage("ReSharper", "ArrangeObjectCreationWhenTypeEvident")]
    [SuppressMessage("ReSharper", "ConvertToLambdaExpression")]
    public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
    {
        var settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>().Value;

        // A null Percentage also fails this pattern, so sampling stays off unless a value in
        // 0..100 is configured; for example, 150 or null skips the whole block.
        if(settings.Percentage is >= 0 and <= 100)
        {
            var builder = app.ApplicationServices.GetService<TelemetryConfiguration>()
                .DefaultTelemetrySink.TelemetryProcessorChainBuilder;

            if(settings.ExcludedCategories != null || settings.ExcludedMinSeverityLevel != null)
            {
                // Registered before UseSampling, so this processor sits earlier in the chain than
                // the built-in sampler.
                builder.Use(next => new ExtendedSamplingTelemetryProcessor(next, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
            }

#pragma warning disable BEXTMT1001 // Examine usages of legacy sampling.
            builder.UseSampling(
                settings.Percentage.Value,
                settings.ExcludedTypes == null ? null : string.Join(",", settings.ExcludedTypes),
                null);
#pragma warning restore BEXTMT1001 // Examine usages of legacy sampling.
            // Build must follow the Use calls, because processors added to the builder only take
            // effect once the chain is built.
            builder.Build();

            var logger = app.ApplicationServices.GetService<Microsoft.Extensions.Logging.ILoggerFactory>()
                .CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName);

            logger.LogInformation($"Sampling enabled: {settings.ToJson()}");
        }

        return app;
    }
}
