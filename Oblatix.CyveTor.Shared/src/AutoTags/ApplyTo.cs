namespace Oblatix.CyveTor.Shared.AutoTags;

/// <summary>
/// Which regular auto tags an Append, Prepend or Absorb auto tag acts on: all, only those named in
/// its ApplyToTheseAutoTags, or all but those.
/// </summary>
public enum ApplyTo
{
    All = 0,
    Selected = 1,
    NotSelected = 2,
}
