namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// OnlyAutoTagCheckInOut: apply only the auto tags with a rule on computer usage (the check-in and
/// check-out of the computer), not those on applications, documents or other sources.
/// </summary>
public record AutoTagServiceOptions(bool OnlyAutoTagCheckInOut);
