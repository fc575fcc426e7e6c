namespace Oblatix.CyveTor.Shared.CyveTorGrammar.QueryEvaluation;

/// <summary>An activity that queries can be evaluated on. Parts it does not have are null.</summary>
public interface IParsableActivity
{
    /// <summary>The tags of the activity (its display name).</summary>
    string DisplayName { get; }

    string? Notes { get; }

    string? GroupKey => null;

    string? GroupDisplayName => null;

    string? FolderName => null;

    bool? IsBillable => null;
}
