/*
 * Works out each user's effective assignment values by layering assignments that apply to
 * everyone, to the user's primary team and to the user alone. GetAssignementsByAssignee makes one
 * pass over the raw assignments and buckets them into a single everyone map and one map per
 * assignee, merging duplicates for the same group. GetEffectiveAssignmentsByUserId then looks up
 * each user's team and user buckets and hands the three layers to GetEffectiveAssignments. That
 * method folds the layers in a fixed order, everyone then team then user, calling Merge on the
 * value already held.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class AssignmentResolver
{
    /// <summary>
    /// Keys the result by UserId, so ToDictionary throws if two users share one. A user with no
    /// PrimaryTeamId gets a null team layer, and FillDictionary skips it.
    /// </summary>
    public static IReadOnlyDictionary<int, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> GetEffectiveAssignmentsByUserId(
        IEnumerable<ServerUser> users, IEnumerable<Assignment> assignments
    ){
        using var _ = Profiler.Task();

        // Grouping happens once, so each user afterwards costs only two dictionary lookups.
        var assignementsByAssignee = GetAssignementsByAssignee(assignments);
        return users.ToDictionary(
            a => a.UserId,
            a => GetEffectiveAssignments(
                assignementsByAssignee.EveryoneAssignments, 
                a.PrimaryTeamId.HasValue 
                    ? assignementsByAssignee.AssigneeAssignments.GetValueOrDefault(new(AssigneeType.Team, a.PrimaryTeamId.Value))
                    : null, 
                assignementsByAssignee.AssigneeAssignments.GetValueOrDefault(new(AssigneeType.User, a.UserId))
            )
        );
    }

    /// <summary>
    /// For a group found in several layers the result is everyone.Merge(team).Merge(user). A group
    /// found in only one layer keeps that layer's value. If all three layers are null, the result
    /// is an empty dictionary.
    /// </summary>
    public static IReadOnlyDictionary<AssignmentGroup, AssignmentValue> GetEffectiveAssignments(
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments,
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? teamAssignments, 
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? userAssignments
    )
    {
        using var _ = Profiler.Task();

        var effectiveAssignments = new Dictionary<AssignmentGroup, AssignmentValue>();

        FillDictionary(everyoneAssignments);
        FillDictionary(teamAssignments);
        FillDictionary(userAssignments);

        return effectiveAssignments;

        // Writes into the captured effectiveAssignments, so the three calls above must run in
        // order for the layering to hold.
        void FillDictionary(IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? a)
        {
            if (a == null)
                return;
            foreach (var (group, value) in a)
                effectiveAssignments[group] = effectiveAssignments.TryGetValue(group, out var effective) ? effective.Merge(value) : value;
        }
    }

    private static AssignmentsByAssignee GetAssignementsByAssignee(IEnumerable<Assignment> a)
    {
        using var _ = Profiler.Task();

        Dictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments = null;
        Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>? assigneeAssignments = null;
        // Empty values are dropped here, so they never reach Merge and never create a bucket. An
        // assignee whose values are all Empty gets no entry at all.
        foreach (var assignment in a.Where(c => c.Value != AssignmentValue.Empty))
        {
            // A null Assignee marks an assignment that applies to everyone.
            if (assignment.Key.Assignee == null)
            {
                // Each map is allocated only when its first assignment arrives.
                everyoneAssignments ??= new();
                everyoneAssignments[assignment.Key.Group] =
                    everyoneAssignments.TryGetValue(assignment.Key.Group, out var value)
                        ? value.Merge(assignment.Value)
                        : assignment.Value;
            }
            else
            {
                assigneeAssignments ??= new();
                // The first assignment for an assignee creates that assignee's inner map and
                // stores it. Later assignments for the same assignee reuse it.
                if (!assigneeAssignments.TryGetValue(assignment.Key.Assignee, out var assigneeValue))
                {
                    assigneeValue = new();
                    assigneeAssignments[assignment.Key.Assignee] = assigneeValue;
                }

                assigneeValue[assignment.Key.Group] = assigneeValue.TryGetValue(assignment.Key.Group, out var value) ? value.Merge(assignment.Value) : assignment.Value;
            }
        }

        // Maps that were never created are replaced by empty read-only dictionaries, so callers
        // can use GetValueOrDefault without null checks. The ToDictionary copy only widens the
        // inner value type to the read-only interface.
        return new(
            (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>?)everyoneAssignments ?? ReadOnlyDictionary<AssignmentGroup, AssignmentValue>.Empty,
            (IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>?)assigneeAssignments?.ToDictionary(c => c.Key, c => (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>)c.Value) ?? ReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>.Empty
        );
    }

    private record AssignmentsByAssignee(IReadOnlyDictionary<AssignmentGroup, AssignmentValue> EveryoneAssignments, IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> AssigneeAssignments);
}
