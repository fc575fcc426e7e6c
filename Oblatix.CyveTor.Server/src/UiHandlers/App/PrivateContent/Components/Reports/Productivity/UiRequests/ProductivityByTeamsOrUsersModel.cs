/*
 * Builds report rows of productive, unproductive and total hours plus a productivity score, one
 * row per user or per team. GetUserProductivity groups hour-group times by user id and turns each
 * group's productive and unproductive sums into a UserProductivity. CreateByUser maps each of
 * those to its own row, while CreateByTeam buckets them by the user's primary team and adds up
 * their times. Both paths build rows through Create, which converts the time spans to decimal
 * hours and computes the score.
 */
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports;
using Oblatix.CyveTor.Server.ProductivityAndCategories.Reports.Productivity;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Time;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Reports.Productivity.UiRequests;

using Shared = Oblatix.CyveTor.Shared;
public record ProductivityByTeamsOrUsersModel(
	int Id,
	string Name,
	decimal ProductivityScore,
	decimal ProductiveHours,
	decimal UnproductiveHours,
	decimal TotalHours)
{
	public static IEnumerable<ProductivityByTeamsOrUsersModel> CreateByUser(
		IEnumerable<UserProductivity> userProductivity)
	{
		return userProductivity
			.Select(up => Create(up.User.UserId, up.User.DisplayName, up.Productive, up.Unproductive));
	}

	public static IEnumerable<ProductivityByTeamsOrUsersModel> CreateByTeam(
		IEnumerable<UserProductivity> userProductivity,
		IReadOnlyDictionary<int, Shared.Teams.Team> teamById)
	{
		// Users with no primary team, or whose team id has no entry in teamById, are dropped, so
		// team totals can be smaller than the sum of the user rows.
		return userProductivity
			.Where(up => up.User.PrimaryTeamId.HasValue)
			.Select(up => new
			{
				UserProductivity = up,
				Team = teamById.GetValueOrDefault(up.User.PrimaryTeamId!.Value),
			})
			.Where(x => x.Team != null)
			.GroupBy(x => x.Team)
			.Select(g => Create(
						g.Key!.TeamId,
						g.Key!.Name, 
						g.Sum(t => t.UserProductivity.Productive),
						g.Sum(t => t.UserProductivity.Unproductive)));
	}

	public static IEnumerable<UserProductivity> GetUserProductivity(
		IReadOnlyDictionary<int, Shared.Users.ServerUser> userById,
		IEnumerable<UserHourGroupTime<ProductivityType>> times)
	{
		// The userById indexer throws KeyNotFoundException when a user id in times has no entry in
		// the dictionary.
		return times
			.GroupBy(t => t.UserId)
			.Select(
				g => g.SumProductivityTimes(
					(productive, unproductive) => new UserProductivity(userById[g.Key], productive, unproductive)));
	}

	private static ProductivityByTeamsOrUsersModel Create(
		int id, 
		string name,
		TimeSpanSeconds productive,
		TimeSpanSeconds unproductive)
	{
		return new(
			id, 
			name,
			global::Oblatix.CyveTor.Server.ProductivityAndCategories.ProductivityScore.Get(productive.TotalHours, unproductive.TotalHours),
			(decimal)productive.TotalHours,
			(decimal)unproductive.TotalHours,
			(decimal)(productive + unproductive).TotalHours);
	}
	public record UserProductivity(
		Shared.Users.ServerUser User,
		TimeSpanSeconds Productive,
		TimeSpanSeconds Unproductive);
}
