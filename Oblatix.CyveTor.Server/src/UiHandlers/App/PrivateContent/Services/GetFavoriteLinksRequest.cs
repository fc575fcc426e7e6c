/*
 * UI request for the favorite links of one type, answered with a GetFavoriteLinksResponse.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{

    [PublicAPI]
    [UiRequest]
    public record GetFavoriteLinksRequest(FavoriteLinkType Type) : IRequest<GetFavoriteLinksResponse>
    {
    }
}
