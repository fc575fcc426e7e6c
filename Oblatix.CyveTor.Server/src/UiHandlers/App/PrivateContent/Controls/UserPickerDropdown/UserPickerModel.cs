/*
 * Immutable records holding the teams and users a user picker dropdown lists, with the current
 * user kept apart from the other users.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Controls.UserPickerDropdown;

public record UserPickerModel(UserPickerTeamModel EveryoneTeam, UserPickerUserModel CurrentUser, UserPickerTeamModel[] Teams, UserPickerUserModel[] UsersWithoutCurrent);

public record UserPickerTeamModel(int TeamId, string TeamName);

public record UserPickerUserModel(int UserId, string UserName, string PickerDisplayName);
