/*
 * Editor settings for an environment: editor id and order-change permission.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

public record EnvironmentEditorProperties(string? EditorEnvironmentId, bool CanChangeOrder);
