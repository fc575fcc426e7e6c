/*
 * Returns the favorite links of the requested type from a settings snapshot without awaiting
 * anything. When no favorite link settings are stored, Empty is used, so the response carries an
 * empty array rather than null.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using JetBrains.Annotations;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{
    [UsedImplicitly]
    public class GetFavoriteLinksRequestHandler : IRequestHandler<GetFavoriteLinksRequest, GetFavoriteLinksResponse>
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public GetFavoriteLinksRequestHandler(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public Task<GetFavoriteLinksResponse> Handle(GetFavoriteLinksRequest request, CancellationToken cancellationToken)
        {
            // This is a read-only path, so no updater or commit is involved.
            var links = _globalAppSettings.GetSnapshot(null, false).GetFavoriteLinks() ?? FavoriteLinksSettings.Empty;

            return Task.FromResult(GetFavoriteLinksResponse.CreateFromSettings(links, request.Type));
        }
    }
}
