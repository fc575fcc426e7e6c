using Oblatix.CyveTor.Shared.AutoTags.Dto.Export;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// A user's auto tags, in the order they are tried, and how they are applied:
/// <list type="bullet">
/// <item><see cref="AutoFillInSeconds"/>: a gap of at most this many seconds between two stretches
/// of the same auto tag is filled with it (null: gaps stay).</item>
/// <item><see cref="CopyTagsToAutoTags"/>: the user's own tags are shown among the auto tags and
/// win over them where they overlap.</item>
/// <item><see cref="MarkConjecture"/>: filled gaps are marked as a conjecture.</item>
/// <item><see cref="MatchFirst"/>: where several regular auto tags match the same time, only the
/// first one counts; otherwise their names are combined.</item>
/// <item><see cref="AppendRuleData"/>: the matched activities' names are added to the notes.</item>
/// </list>
/// Stored as the auto tag timeline's property (see <see cref="AutoTagSettingsHelper"/>).
/// </summary>
public record AutoTagSettings(
    AutoTag[] AutoTags,
    int? AutoFillInSeconds,
    bool CopyTagsToAutoTags,
    bool MarkConjecture,
    bool MatchFirst,
    bool AppendRuleData,
    ReadOnlyJsonObject Other)
{
    /// <summary>No auto tags; the user's tags are copied; the first matching auto tag counts.</summary>
    public static AutoTagSettings Default { get; } = new([], null, true, false, true, false, new ReadOnlyJsonObject());

    public ExportAutoTagSettingsDto CreateExportSettingsDto() => ExportAutoTagSettingsDto.Create(this);
}
