/*
 * Turns per-user category time arrays into report rows, either one row per user or one per primary
 * team. Times are first grouped by user into UserCategories, whose arrays are indexed by category.
 * Team rows add those arrays element by element. Each row carries the hours for each category and
 * their overall total.
 */
using Oblatix.CyveTor.Server.PrimaryTeams;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Time;
using Oblatix.CyveTor.Shared.Users;
using System.Linq;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Categories.UiRequests;

public record CategoriesByTeamsOrUsersModel(int Id, string Name, decimal[] CategoriesHours, decimal TotalHours)
{
    public static IEnumerable<CategoriesByTeamsOrUsersModel> CreateByUser(IEnumerable<UserCategories> userCategories)
        => userCategories.Select(up => Create(up.User.UserId, up.User.DisplayName, up.Times));

    public static IEnumerable<CategoriesByTeamsOrUsersModel> CreateByTeam(IEnumerable<UserCategories> userCategories, IReadOnlyDictionary<int, Team> teamById)
        => userCategories.GroupByPrimaryTeam(uc => uc.User, teamById)
            .Select(g => Create(g.Key.TeamId, g.Key.Name, g.Aggregate<UserCategories, TimeSpanSeconds[]>(null!, (acc, uc) => acc == null ? uc.Times : Add(acc, uc.Times))));

    public static IEnumerable<UserCategories> GetUserCategories(IReadOnlyDictionary<int, ServerUser> userById, IReadOnlyCollection<int> categoryIds, IEnumerable<UserHourGroupTime<int>> times)
        => times.GroupByUser(t => t.UserId, userById)
            .Select(g => g.SumCategoryTimes(categoryIds, categoryTimes => new UserCategories(g.Key, [.. categoryTimes])));

    private static CategoriesByTeamsOrUsersModel Create(int id, string name, TimeSpanSeconds[] times)
        => new(id, name, [.. times.Select(t => (decimal)t.TotalHours)], (decimal)times.Sum().TotalHours);

    /// <summary>
    /// Adds in place and returns value, so valueToAdd must be at least as long and must use the
    /// same category positions.
    /// </summary>
    private static TimeSpanSeconds[] Add(TimeSpanSeconds[] value, TimeSpanSeconds[] valueToAdd)
    {
        for (int i = 0; i < value.Length; i++)
        {
            value[i] += valueToAdd[i];
        }
        return value;
    }

    public record UserCategories(ServerUser User, TimeSpanSeconds[] Times);
}
