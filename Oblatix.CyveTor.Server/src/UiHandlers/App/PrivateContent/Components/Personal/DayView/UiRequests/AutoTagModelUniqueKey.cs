/*
 * Builds value-equal keys from name, notes and billable flag, so replace models and stored auto
 * tags can be matched by record equality.
 */
using Oblatix.CyveTor.Shared.AutoTags;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record AutoTagModelUniqueKey(string Name, string Notes, bool IsBillable)
{
	public static AutoTagModelUniqueKey GetUniqueKeyFromReplace(ReplaceAutoTagModel autoTag) => new( autoTag.Name, autoTag.Notes, autoTag.IsBillable );

	/// <summary>
	/// Null notes become an empty string, so a tag without notes matches a replace model whose
	/// notes are empty.
	/// </summary>
	public static AutoTagModelUniqueKey GetUniqueKeyFromAutoTag( AutoTag autoTag ) => new( autoTag.Name, autoTag.Notes ?? string.Empty, autoTag.IsBillable );
}
