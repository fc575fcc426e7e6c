/*
 * Wraps either a team or a user as one id and display-name pair, so both kinds of assignee can
 * share one list shape.
 */
using Oblatix.CyveTor.Shared.Teams;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Administration.Productivity;

public record AssigneeNameModel(int Id, string Name)
{
    public static AssigneeNameModel Create(Team team) => new(team.TeamId, team.Name);

    public static AssigneeNameModel Create(ServerUser user) => new(user.UserId, user.DisplayName);
}
