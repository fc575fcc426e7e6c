using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports;

public static class UserGroupingExtensions
{
    /// <summary>
    /// Groups the items by their user. Items without a user id, or whose user is not in userById,
    /// are left out.
    /// </summary>
    public static IEnumerable<IGrouping<ServerUser, T>> GroupByUser<T>(
        this IEnumerable<T> source,
        Func<T, int?> getUserId,
        IReadOnlyDictionary<int, ServerUser> userById)
        => source
            .Select(item => (Item: item, User: getUserId(item) is { } userId ? userById.GetValueOrDefault(userId) : null))
            .Where(x => x.User is not null)
            .GroupBy(x => x.User!, x => x.Item);
}
