/*
 * Holds the favorite URL lists for each area, each null when unset; Empty has both lists null.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Services
{

    public record FavoriteLinksSettings(string[]? Administration = null, string[]? Reports = null)
    {
        public static readonly FavoriteLinksSettings Empty = new();
    }
}
