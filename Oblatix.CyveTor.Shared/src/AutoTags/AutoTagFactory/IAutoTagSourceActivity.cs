using Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

/// <summary>An activity that auto tag rules are matched against (a local or an external one).</summary>
public interface IAutoTagSourceActivity : IParsableActivity
{
    new string GroupKey { get; }
    new string GroupDisplayName { get; }
    new string? FolderName { get; }
    new bool IsBillable { get; }
    DateTimeOffset StartTime { get; }
    DateTimeOffset EndTime { get; }
    string? Color { get; }
    string TimelineKey { get; }
    TrackedPropertiesDisplay TrackedProperties { get; }
}
