namespace Oblatix.CyveTor.Shared.CyveTorGrammar;

/// <summary>Reads the parts of an activity of type <typeparamref name="T"/> that queries look at.</summary>
public interface IParsableActivityReader<in T>
{
    string DisplayName(T activity);
    string? Notes(T activity);
    string GroupKey(T activity);
    string GroupDisplayName(T activity);
    string? FolderName(T activity);
    bool IsBillable(T activity);
    DateTimeOffset StartTime(T activity);
    DateTimeOffset EndTime(T activity);
}
