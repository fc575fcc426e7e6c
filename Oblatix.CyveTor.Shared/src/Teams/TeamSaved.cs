namespace Oblatix.CyveTor.Shared.Teams;

/// <summary>
/// Sent after a team is saved or deleted. TeamBeforeSave is null for a new team, TeamAfterSave is null
/// for a deleted one.
/// </summary>
public record TeamSaved(Team? TeamBeforeSave, Team? TeamAfterSave);
