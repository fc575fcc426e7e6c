using Oblatix.CyveTor.Shared.Activities.Display.TrackedProperties;
using Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

namespace Oblatix.CyveTor.Shared.AutoTags.AutoTagFactory;

public static class AutoTagSourceActivity
{
    /// <summary>The activity as read by <paramref name="reader"/>, read once.</summary>
    public static IAutoTagSourceActivity Create<T>(T activity, IAutoTagActivityReader<T> reader) =>
        new SourceActivity(
            reader.DisplayName(activity) ?? string.Empty,
            reader.Notes(activity),
            reader.GroupKey(activity) ?? string.Empty,
            reader.GroupDisplayName(activity) ?? string.Empty,
            reader.FolderName(activity),
            reader.IsBillable(activity),
            reader.StartTime(activity),
            reader.EndTime(activity),
            reader.Color(activity),
            reader.TimelineKey(activity),
            reader.TrackedPropertiesDisplay(activity));

    private sealed record SourceActivity(
        string DisplayName,
        string? Notes,
        string GroupKey,
        string GroupDisplayName,
        string? FolderName,
        bool IsBillable,
        DateTimeOffset StartTime,
        DateTimeOffset EndTime,
        string? Color,
        string TimelineKey,
        TrackedPropertiesDisplay TrackedProperties) : IAutoTagSourceActivity
    {
        string? IParsableActivity.GroupKey => GroupKey;
        string? IParsableActivity.GroupDisplayName => GroupDisplayName;
        string? IParsableActivity.FolderName => FolderName;
        bool? IParsableActivity.IsBillable => IsBillable;
    }
}
