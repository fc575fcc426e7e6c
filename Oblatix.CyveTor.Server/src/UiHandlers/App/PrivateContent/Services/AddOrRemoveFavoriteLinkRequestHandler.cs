/*
 * Adds or removes one favorite URL by reading the current reports list from a settings snapshot,
 * building a new array, then writing it back through an updater and committing it. Only the
 * reports list is read and written, so the Administration type is rejected up front. Adding a URL
 * that is already present appends it again, and removing drops every equal entry.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Mediator;
using JetBrains.Annotations;
using System;
using System.ComponentModel;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{
    [UsedImplicitly]
    public class AddOrRemoveFavoriteLinkRequestHandler : IRequestHandler<AddOrRemoveFavoriteLinkRequest, Unit>
    {
        private readonly GlobalAppSettings _globalAppSettings;

        public AddOrRemoveFavoriteLinkRequestHandler(GlobalAppSettings globalAppSettings)
        {
            _globalAppSettings = globalAppSettings;
        }

        public async Task<Unit> Handle(AddOrRemoveFavoriteLinkRequest request, CancellationToken cancellationToken)
        {
            // This check runs before any settings access, so a rejected request leaves the
            // settings untouched.
            if (request.Type is FavoriteLinkType.Administration)
            {
                throw new InvalidEnumArgumentException("Administration doesn't support favorite links");
            }

            var links = _globalAppSettings.GetSnapshot(null, false).GetFavoriteLinksReports();

            // Either branch builds a new array; the snapshot's array is not modified in place.
            links = request.Add switch
            {
                true => [..links, request.Url],
                false => links.Where(l => l != request.Url).ToArray()
            };

            // The updater is disposed when the method exits, which is after the commit.
            using var updater = await _globalAppSettings.GetUpdaterAsync(cancellationToken).ConfigureAwait(false);

            updater.SetFavoriteLinksReports(links);

            await updater.CommitAsync(cancellationToken).ConfigureAwait(false);

            return Unit.Default;
        }
    }
}
