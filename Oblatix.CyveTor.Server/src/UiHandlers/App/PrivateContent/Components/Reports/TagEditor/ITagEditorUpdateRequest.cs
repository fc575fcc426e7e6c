/*
 * Target of a tag editor update: an optional user id or team id, plus a required common id.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public interface ITagEditorUpdateRequest
{
	int? UserId { get; }
	int? TeamId { get; }
	int CommonId { get; }
}
