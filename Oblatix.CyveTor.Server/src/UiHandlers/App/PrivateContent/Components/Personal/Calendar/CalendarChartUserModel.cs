/*
 * Identifies a calendar chart user and flags whether they are pinned and editable.
 */
namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.Calendar;

public record CalendarChartUserModel(int UserId, string? Name, string Username, bool Pinned, bool CanBeEdited);
