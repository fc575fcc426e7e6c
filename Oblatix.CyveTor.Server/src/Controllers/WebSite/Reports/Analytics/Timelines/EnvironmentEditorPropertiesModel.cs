/*
 * Builds editor settings for an environment. When no stored properties exist, it falls back to the
 * environment's own id and allows reordering.
 */
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines.ViewProperties;

namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines;

public record EnvironmentEditorPropertiesModel(string EditorEnvironmentId,
												bool CanChangeOrder)
{
	public static EnvironmentEditorPropertiesModel Create(string environmentId, EnvironmentEditorProperties? editorProperties)
	{
		var editorEnvironmentId = editorProperties?.EditorEnvironmentId ?? environmentId;

		// Reached only when both the stored editor id and the passed environment id are null.
		if (editorEnvironmentId == null)
			throw new InvalidOperationException("EditorEnvironmentId cannot be null");

		// With no stored properties, order changes are allowed.
		return new EnvironmentEditorPropertiesModel(editorEnvironmentId, editorProperties?.CanChangeOrder ?? true);
	}
}
