/*
 * Wraps the auto tag array sent back for that find and replace request.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record GetAutoTagsAfterReplaceResponse(ReplaceAutoTagModel[] AutoTags);
