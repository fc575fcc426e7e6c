namespace Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

/// <summary>
/// What a change does to its entity: creates it, changes some of its values, or deletes it.
/// </summary>
public enum ChangeType
{
    New,
    Update,
    Delete
}
