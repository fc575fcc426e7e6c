/*
 * Says whether a tag editor update applies to a group, value 0, or to a group list, value 1.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public enum TagEditorUpdateType
{
	Group = 0,
	GroupList = 1,
}
