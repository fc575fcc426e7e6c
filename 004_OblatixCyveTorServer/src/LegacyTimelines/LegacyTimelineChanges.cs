/*
 * Collects the changes produced for one timeline and issues change and entity ids that continue
 * from the timeline's last ones. Change ids must advance by exactly one sequence step. Callers
 * either peek with LastChangeId.Next and commit through SetNextChangeId, or commit directly with
 * CreateNextChangeId.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Timelines;
using Oblatix.CyveTor.Shared.Timelines.ChangeLogs;

namespace Oblatix.CyveTor.Server.LegacyTimelines;

public class LegacyTimelineChanges
{
    public List<Change> Changes { get; }
    /// <summary>
    /// Maps each changed entity id back to the source id it came from.
    /// </summary>
    public Dictionary<int, string> SourceIdMap { get; }
    public RandomSequence LastChangeId { get; private set; }
    public int LastEntityId { get; private set; }

    public LegacyTimelineChanges(Timeline timeline)
    {
        Changes = new();
        SourceIdMap = new();
        LastChangeId = timeline.GetLastChangeId();
        LastEntityId = timeline.PublicChangeLog.EntityId;
    }

    public RandomSequence CreateNextChangeId()
    {
        SetNextChangeId(LastChangeId.Next());
        return LastChangeId;
    }

    public void SetNextChangeId(RandomSequence nextChangeId)
    {
        // A null last id counts as sequence 0, so the first id must be 1. For example, last
        // sequence 7 accepts only 8.
        var expectedChangeIdSequence = (LastChangeId?.Sequence ?? 0) + 1;
        if (nextChangeId?.Sequence != expectedChangeIdSequence)
        {
            throw new InvalidOperationException($"Invalid next change ID sequence. Expected {expectedChangeIdSequence}, but was {nextChangeId?.Sequence}");
        }
        LastChangeId = nextChangeId;
    }

    public int CreateNextEntityId()
    {
        LastEntityId++;
        return LastEntityId;
    }
}
