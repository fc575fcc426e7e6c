/*
 * Result of turning auto tags into tags: either success, or some of the tags were not allowed.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public enum TransferAutoTagsToTagsResultCode
{
	Success,
	SomeTagsNotAllowed,
}
