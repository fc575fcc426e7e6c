/*
 * Immutable record holding one tag's usage statistics and display attributes.
 */
namespace Oblatix.CyveTor.Server.Controllers.WebSite.Reports.Analytics.Timelines {
    /// <summary>
    /// Equality and hashing compare all nine positional values.
    /// </summary>
    public record TagEditorTag(string Key, string Name, double LastUsedTime, int NumberOfUses, double TotalTime, int? CommonId, string Color, byte ReportGroupType, string IconHash);
}
