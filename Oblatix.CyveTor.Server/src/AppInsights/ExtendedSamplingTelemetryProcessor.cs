/*
 * Stamps chosen telemetry with a sampling percentage of 100, then always hands it to the next
 * processor. An item is chosen only if it supports sampling and either is a trace at or above the
 * configured minimum severity or has a CategoryName property starting with an excluded prefix,
 * ignoring case. A null minimum, or a null or empty prefix list, turns that check off.
 */
using Oblatix.CyveTor.Shared.Helpers;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace Oblatix.CyveTor.Server.AppInsights;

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
		if (telemetry is ISupportSampling telemetryWithSamplingSupport)
		{
			if (IsExcludedSeverityLevel(telemetry) || IsExcludedCategory(telemetry))
			{
				telemetryWithSamplingSupport.SamplingPercentage = 100;
			}
		}

		_next.Process(telemetry);
	}

	private bool IsExcludedSeverityLevel(ITelemetry telemetry)
	{
		if (_excludedMinSeverityLevel.HasValue && telemetry is TraceTelemetry traceTelemetry)
		{
			var severityLevel = traceTelemetry.SeverityLevel;

			// A trace with no severity compares false; minimum Warning picks Warning, Error and
			// Critical.
			return severityLevel >= _excludedMinSeverityLevel;
		}

		return false;
	}

	private bool IsExcludedCategory(ITelemetry telemetry)
	{
		string? categoryName;

		if (_excludedCategories?.Any() == true && telemetry is ISupportProperties telemetryWithProperties &&
			telemetryWithProperties.Properties.TryGetValue("CategoryName", out categoryName) && !string.IsNullOrWhiteSpace(categoryName))
		{
			// Prefix match: category "App.Data.Sql" matches excluded "app.data".
			return _excludedCategories.Any(c => categoryName!.StartsWith(c, StringComparison.OrdinalIgnoreCase));
		}

		return false;
	}
}
