/*
 * Username, display name and user id offered when choosing a user to tag.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Personal.DayView;

public record ChooseUserForTaggingViewModel(
    string Username,
    string DisplayName,
    string UserId
);
