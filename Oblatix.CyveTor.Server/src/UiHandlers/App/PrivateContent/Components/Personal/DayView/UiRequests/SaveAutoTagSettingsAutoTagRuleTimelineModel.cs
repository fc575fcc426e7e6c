/*
 * Converts posted rule-timeline settings into an AutoTagRuleTimeline, parsing the extra settings
 * from a JSON string.
 */
using Oblatix.CyveTor.Shared.AutoTags;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

public record SaveAutoTagSettingsAutoTagRuleTimelineModel(string SchemaName, string TimelineKey, bool IsTimelineKeyGlobal, string Platform, string OtherJson)
{
	public AutoTagRuleTimeline CreateRuleTimeline()
	{
		// If Parse returns null, an empty JSON object is passed instead, so the timeline gets an
		// object rather than null.
		return new AutoTagRuleTimeline( SchemaName, TimelineKey, IsTimelineKeyGlobal, Platform, ReadOnlyJsonObject.Parse( OtherJson ) ?? new ReadOnlyJsonObject( Array.Empty<KeyValuePair<string, object>>() ) );
	}
}
