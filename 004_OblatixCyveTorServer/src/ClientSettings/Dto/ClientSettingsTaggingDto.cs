/*
 * Tagging settings: login requirement, reminder interval, note display, default labels, recent-tag
 * count and tag conflict strategy, plus an underscore-prefixed companion string.
 */
namespace Oblatix.CyveTor.Server.ClientSettings.Dto
{
    public class ClientSettingsTaggingDto
    {
        public bool? LoginRequired { get; set; }
        public int? ReminderInterval { get; set; }
        public bool? ShowNotesOnSummary { get; set; }
        public string[] DefaultLabels { get; set; }

        public bool? ShowNotesOnRecentTags { get; set; }
        public int? RecentTagsCount { get; set; }

        public string _overrideTagConflictStrategy { get; set; }
        public string TagConflictStrategy { get; set; }
    }
}
