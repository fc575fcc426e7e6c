namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// What an auto tag does with the time its rules match. A Regular auto tag tags that time with its
/// own name (one without a name tags it with the matched activity's name). Append and Prepend add
/// their name after or before the regular auto tags of that time; Absorb gives its time to the
/// regular auto tag it touches. Which regular auto tags the last three act on is set by
/// <see cref="ApplyTo"/>.
/// </summary>
public enum AutoTagType
{
    Regular = 0,
    Absorb = 1,
    Append = 2,
    Prepend = 3,

    /// <summary>A regular auto tag with a name of its own (as made from an activity in the day view).</summary>
    Normal = Regular,

    /// <summary>A regular auto tag made without a name: matched time is named after the matched activity.</summary>
    Similar = Regular,
}
