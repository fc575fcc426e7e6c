/*
 * Tells the UI whether editing as another user is possible, by asking the tag-editing helper for
 * the users available for tag editing and checking whether that list has any entries.
 */
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;

// ReSharper disable CheckNamespace
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;
// ReSharper restore CheckNamespace

[UiRequest(UiRequestAccess.PublicUser)]
public record GetCanEditAsAnotherUserRequest(): IRequest<GetCanEditAsAnotherUserResponse>;

public record GetCanEditAsAnotherUserResponse(bool CanEditAsAnotherUser);

public class GetCanEditAsAnotherUserRequestHandler(
    TagEditingUserHelper tagEditingUserHelper)
    : IRequestHandler<GetCanEditAsAnotherUserRequest, GetCanEditAsAnotherUserResponse>
{
    private readonly TagEditingUserHelper _tagEditingUserHelper = tagEditingUserHelper;

    public async Task<GetCanEditAsAnotherUserResponse> Handle(GetCanEditAsAnotherUserRequest request,
        CancellationToken cancellationToken)
    {
        var usersForTagEditing = await _tagEditingUserHelper.GetUsersForTagEditingAsync(cancellationToken);
        // One or more users gives true, and an empty result gives false.
        return usersForTagEditing.Any()
            ? new GetCanEditAsAnotherUserResponse(true)
            : new GetCanEditAsAnotherUserResponse(false);
    }
}
