/*
 * Sampling options: a null Percentage turns sampling off, and ExcludedTypes reaches the sampler
 * joined with commas.
 */
using Microsoft.ApplicationInsights.DataContracts;

namespace Oblatix.CyveTor.Server.AppInsights;

public class AppInsightsSamplingSettings
{
    public double? Percentage { get; set; }
    public string[] ExcludedTypes { get; set; }
    public string[] ExcludedCategories { get; set; }
    public SeverityLevel? ExcludedMinSeverityLevel { get; set; }
}
