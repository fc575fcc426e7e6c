/*
 * Carries the current auto tags, the ids of the selected ones and the find and replace strings as
 * a single mediator request, answered with a GetAutoTagsAfterReplaceResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[Oblatix.CyveTor.Shared.Ui.UiRequest(Oblatix.CyveTor.Shared.Ui.UiRequestAccess.LocalOrAuthorized)]
public record GetAutoTagsAfterReplaceRequest(ReplaceAutoTagModel[] ExistingAutoTags, string[] SelectedAutoTagIds, string Find, string Replace) : IRequest<GetAutoTagsAfterReplaceResponse>;
