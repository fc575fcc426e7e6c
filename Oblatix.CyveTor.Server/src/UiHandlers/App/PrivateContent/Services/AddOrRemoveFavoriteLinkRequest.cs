/*
 * Mediator request from the UI to add or remove one URL from the favorite link list of the given
 * type.
 */
using Oblatix.CyveTor.Shared.Mediator;
using Oblatix.CyveTor.Shared.Ui;
using JetBrains.Annotations;
using System.Reactive;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{

    [PublicAPI]
    [UiRequest]
    public record AddOrRemoveFavoriteLinkRequest(string Url, bool Add, FavoriteLinkType Type) : IRequest<Unit>
    {
    }
}
