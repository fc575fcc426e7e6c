/*
 * Copies a reports leave user's id, username and display name into the UI record without changing
 * any value.
 */
using LeaveUserModelWeb = Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Leave.Models.LeaveUserModel;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Leave;

public record LeaveUserModel(
    int UserId,
    string Username,
    string DisplayName
)
{
    public static LeaveUserModel Create(LeaveUserModelWeb user)
    {
        return new LeaveUserModel(
            UserId: user.UserId,
            Username: user.Username,
            DisplayName: user.DisplayName
        );
    }
}
