using System.ComponentModel.DataAnnotations;
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.CyveTor.Server.AppInsights;
public class AppInsightsSamplingSettings
{
	/// <summary>
	/// Must be between 0 and 100 for sampling to be turned on.
	/// </summary>
	public double? Percentage { get; set; }
	
	/// <summary>
	/// Telemetry type names that the sampling step leaves unsampled.
	/// </summary>
	public string[]? ExcludedTypes { get; set; }

	/// <summary>
	/// Log category prefixes whose telemetry is always kept.
	/// </summary>
	public string[]? ExcludedCategories { get; set; }

	/// <summary>
	/// The level must be same or higher (severe) than the given level to be excluded from the sampling.
	/// </summary>
	public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
