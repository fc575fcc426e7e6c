/*
 * Wraps the favorite link array that is sent back to the UI.
 */
using JetBrains.Annotations;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{

    [PublicAPI]
    public record GetFavoriteLinksResponse(string?[] FavoriteLinks)
    {
        public static GetFavoriteLinksResponse CreateFromSettings(FavoriteLinksSettings settings, FavoriteLinkType type)
        {
            // Any type other than Administration reads Reports, and a null list becomes an empty
            // array.
            var links = type switch
            {
                FavoriteLinkType.Administration => settings.Administration,
                _ => settings.Reports
            } ?? [];

            return new GetFavoriteLinksResponse(links);
        }
    }
}
