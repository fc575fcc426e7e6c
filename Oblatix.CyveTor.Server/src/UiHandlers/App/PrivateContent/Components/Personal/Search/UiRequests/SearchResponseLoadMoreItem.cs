/*
 * A search result item carrying the query to run for more results.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Search.UiRequests
{
    public record SearchResponseLoadMoreItem(SearchQuery NextSearchQuery) 
        : SearchResponseItem;
}
