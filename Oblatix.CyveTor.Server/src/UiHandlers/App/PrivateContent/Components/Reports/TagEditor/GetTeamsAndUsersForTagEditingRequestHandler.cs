/*
 * Answers the parameterless request by asking UserPickerUsersAndTeamsProvider for its picker model
 * and returning that model unchanged. Since the request carries no fields, which users and teams
 * appear depends only on the provider. The cancellation token is passed through to the provider.
 */
using System.Threading;
using System.Threading.Tasks;
using Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;
using Oblatix.CyveTor.Shared.Mediator;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.TagEditor;

public class GetTeamsAndUsersForTagEditingRequestHandler : IRequestHandler<GetTeamsAndUsersForTagEditingRequest, GetTeamsAndUsersForTagEditingResponse>
{
    private readonly UserPickerUsersAndTeamsProvider _userPickerUsersAndTeamsProvider;

    public GetTeamsAndUsersForTagEditingRequestHandler(UserPickerUsersAndTeamsProvider userPickerUsersAndTeamsService)
    {
        _userPickerUsersAndTeamsProvider = userPickerUsersAndTeamsService;
    }

    public async Task<GetTeamsAndUsersForTagEditingResponse> Handle(GetTeamsAndUsersForTagEditingRequest request, CancellationToken cancellationToken)
    {
        UserPickerModel data = await _userPickerUsersAndTeamsProvider.Get(cancellationToken).ConfigureAwait(false);

        return new GetTeamsAndUsersForTagEditingResponse(data);
    }
}
