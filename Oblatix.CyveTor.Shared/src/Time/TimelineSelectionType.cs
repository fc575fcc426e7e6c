namespace Oblatix.CyveTor.Shared.Time;

/// <summary>What a selection on the day view's timeline takes by default (sent to the web app as a number).</summary>
public enum TimelineSelectionType
{
    /// <summary>The untagged time under the selection.</summary>
    Untagged = 0,
}
