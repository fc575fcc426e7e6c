/*
 * Holds five plugin settings in an immutable record, built through one constructor and taken apart
 * by a Deconstruct with the same parameter order.
 */
namespace CyveTor.Server.Plugins.Jira.Settings
{
    public record SettingsForm
    {
        public string StartingTags { get; init; }
        public bool ShowResolved { get; init; }
        public int? ResolvedWithinDays { get; init; }
        public bool Assigned { get; init; }
        public bool SyncToJira { get; init; }

        /// <summary>
        /// Parameters share the property names, so each assignment needs this. to reach the
        /// property rather than the parameter itself.
        /// </summary>
        public SettingsForm(string StartingTags, bool ShowResolved, int? ResolvedWithinDays, bool Assigned, bool SyncToJira)
        {
            this.StartingTags = StartingTags;
            this.ShowResolved = ShowResolved;
            this.ResolvedWithinDays = ResolvedWithinDays;
            this.Assigned = Assigned;
            this.SyncToJira = SyncToJira;
        }

        /// <summary>
        /// A record without a positional parameter list has no Deconstruct of its own, so this one
        /// enables var (tags, show, days, assigned, sync) = form;
        /// </summary>
        public void Deconstruct(out string StartingTags, out bool ShowResolved, out int? ResolvedWithinDays, out bool Assigned, out bool SyncToJira)
        {
            StartingTags = this.StartingTags;
            ShowResolved = this.ShowResolved;
            ResolvedWithinDays = this.ResolvedWithinDays;
            Assigned = this.Assigned;
            SyncToJira = this.SyncToJira;
        }
    }
}
