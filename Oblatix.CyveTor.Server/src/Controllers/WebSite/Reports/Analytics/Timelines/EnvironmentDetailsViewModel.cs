/*
 * Gathers one environment's id, device and operating system names, type, visibility, screenshot
 * flag, editor settings and timeline details into a mutable model.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public class EnvironmentDetailsViewModel
{
	public string? EnvironmentId { get; set; }

	public EnvironmentEditorPropertiesModel? EditorProperties { get; set; }

	public string? DeviceName { get; set; }

	public string? OperatingSystemName { get; set; }

	public string? EnvironmentType { get; set; }

	public bool IsVisible { get; set; }

	public bool HasScreenshots { get; set; }

	public TimelineDetailsViewModel[]? Timelines { get; set; }
}
