/*
 * Environment display settings; the all-null Default is the registry's fallback when nothing
 * matches.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

public record EnvironmentViewProperties(string? NameTranslationKey, EnvironmentEditorProperties? EditorProperties, int? DisplayOrder)
{
    public static EnvironmentViewProperties Default = new(null, null, null);
}
