/*
 * Converts the auto-tag settings sent by the UI into a shared AutoTagSettings object. Each entry
 * in AutoTags is mapped with its own CreateAutoTag, and the OtherJson text is parsed into a JSON
 * object.
 */
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record AutoTagSettingsModel(
	SaveAutoTagSettingsAutoTagModel[] AutoTags,
	int? AutoFillInSeconds,
	bool CopyTagsToAutoTags,
	bool MarkConjecture,
	bool MatchFirst,
	bool AppendRuleData,
	string OtherJson
)
{
	public AutoTagSettings CreateAutoTagSettings()
	{
		return new AutoTagSettings(
			AutoTags.Select(a => a.CreateAutoTag()).ToArray(),
			AutoFillInSeconds,
			CopyTagsToAutoTags,
			MarkConjecture,
			MatchFirst,
			AppendRuleData,
			ReadOnlyJsonObject.Parse(OtherJson)
			?? new ReadOnlyJsonObject()
		);
	}
}
