using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// An auto tag: the tag combination <see cref="Name"/> (with its notes, billable flag and ARGB
/// color) given to the time that any of its <see cref="Rules"/> matches, acting as its
/// <see cref="AutoTagType"/> says. A disabled auto tag does nothing.
/// </summary>
public record AutoTag(
    string Id,
    string Name,
    string? Notes,
    bool IsBillable,
    int Color,
    AutoTagRule[] Rules,
    AutoTagType AutoTagType,
    ApplyTo ApplyTo,
    string[] ApplyToTheseAutoTags,
    bool IsEnabled,
    ReadOnlyJsonObject Other)
{
    /// <summary>A new enabled auto tag with a new id, acting on all regular auto tags.</summary>
    public static AutoTag CreateNew(string name, string? notes, bool isBillable, int color, AutoTagRule[] rules, AutoTagType autoTagType) =>
        new(Guid.NewGuid().ToString(), name, notes, isBillable, color, rules, autoTagType, ApplyTo.All, [], true, new ReadOnlyJsonObject());
}
