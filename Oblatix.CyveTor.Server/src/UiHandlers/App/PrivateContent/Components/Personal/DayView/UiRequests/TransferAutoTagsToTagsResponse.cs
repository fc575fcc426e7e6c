/*
 * Returns the single-day transfer's result code to the UI.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record TransferAutoTagsToTagsResponse(
    TransferAutoTagsToTagsResultCode ResultCode
);
