/*
 * Adds a sampling step to the Application Insights telemetry chain, using
 * AppInsightsSamplingSettings, but only when the percentage is set and lies within 0 to 100. When
 * excluded categories or a minimum severity are configured, a processor placed ahead of sampling
 * gives matching items a sampling percentage of 100. That processor then passes every item on to
 * the next processor.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.ApplicationInsights.AspNetCore.Extensions;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using Oblatix.CyveTor.Shared;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.CyveTor.Server.AppInsights;

public static class AppInsightsConfigurationExtensions
{
	public static IApplicationBuilder ConfigureAppInsights(this IApplicationBuilder app)
	{
		AppInsightsSamplingSettings settings = app.ApplicationServices.GetService<IOptions<AppInsightsSamplingSettings>>()!.Value;
		// A null percentage also fails this pattern. For example, 25 sets up 25% sampling, while
		// 150 or -1 leaves the chain untouched.
		if (settings.Percentage is >= 0 and <= 100)
		{
			TelemetryProcessorChainBuilder builder = app.ApplicationServices.GetService<TelemetryConfiguration>()!.DefaultTelemetrySink.TelemetryProcessorChainBuilder;
			if (settings.ExcludedCategories is not null || settings.ExcludedMinSeverityLevel is not null)
			{
				// This is registered before UseSampling, so it runs first and the sampling step
				// sees the raised percentage on excluded items.
				builder.Use((telemetryProcessor) => new ExtendedSamplingTelemetryProcessor(telemetryProcessor, settings.ExcludedCategories, settings.ExcludedMinSeverityLevel));
			}
			// The sampling call takes one comma-separated string, so ["Request", "Exception"]
			// becomes "Request,Exception".
			string? excludedTypes = settings.ExcludedTypes is null ? null : string.Join(",", settings.ExcludedTypes);
			builder.UseSampling(settings.Percentage!.Value, excludedTypes);
			// Building makes the processors added above replace the sink's current chain.
			builder.Build();

			var loggerFactory = app.ApplicationServices.GetService<ILoggerFactory>();
			var logger = loggerFactory!.CreateLogger(typeof(AppInsightsConfigurationExtensions).FullName!);
			logger.LogInformation("Sampling enabled: " + settings.ToJson(Formatting.None));
		}
		return app;
	}
}

/// <summary>
/// Telemetry processor that keeps telemetry of excluded categories and severity levels at a sampling percentage of 100.
/// </summary>
public class ExtendedSamplingTelemetryProcessor : ITelemetryProcessor
{
	private readonly ITelemetryProcessor _next;
	private readonly string[]? _excludedCategories;
	private readonly SeverityLevel? _excludedMinSeverityLevel;

	public ExtendedSamplingTelemetryProcessor(ITelemetryProcessor next, string[]? excludedCategories, SeverityLevel? excludedMinSeverityLevel)
	{
		_next = next ?? throw new ArgumentNullException(nameof(next));
		_excludedCategories = excludedCategories;
		_excludedMinSeverityLevel = excludedMinSeverityLevel;
	}

	public void Process(ITelemetry telemetry)
	{
		// Items that cannot carry a sampling percentage are forwarded unchanged.
		if (telemetry is ISupportSampling supportSampling)
		{
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
			{
				supportSampling.SamplingPercentage = 100;
			}
		}

		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel is not null && telemetry is TraceTelemetry trace)
		{
			// SeverityLevel runs from Verbose up to Critical. With a minimum of Warning, an Error
			// trace is excluded and an Information trace is not, and non-trace items never match.
			return trace.SeverityLevel >= _excludedMinSeverityLevel;
		}
		return false;
	}

	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		string categoryName;
		// This needs a non-empty category list and a non-blank "CategoryName" property, so items
		// without one are sampled normally.
		if (_excludedCategories?.Any() == true && telemetry is ISupportProperties supportProperties &&
			supportProperties.Properties.TryGetValue("CategoryName", out categoryName) && !string.IsNullOrWhiteSpace(categoryName))
		{
			// Prefix match with case ignored, so "Oblatix" also covers "oblatix.CyveTor.Server".
			return _excludedCategories.Any(c => categoryName.StartsWith(c, StringComparison.OrdinalIgnoreCase));
		}
		return false;
	}
}
