using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Shared.Tagging;

/// <summary>
/// One tagged time range to save: a new activity (ActivityId null) or a change of one.
/// </summary>
public record TagActivityToSave(int? ActivityId, string TagCombination, string? Notes, ActivityTimeInterval? TimeInterval);
