/*
 * Works out, for each user and each assignment group, one effective assignment value built from
 * three layers: assignments with no assignee (everyone), assignments for the user's primary team,
 * and assignments for the user directly. GetAssignementsByAssignee walks the flat list once and
 * buckets it, merging values that share an assignee and group. GetEffectiveAssignmentsByUserId
 * then finds each user's team and user buckets and passes them, with the everyone bucket, to
 * GetEffectiveAssignments, which folds them together in that fixed order. Each stage runs inside
 * its own profiler task.
 */
using System.Collections.ObjectModel;
using Oblatix.CyveTor.Shared.Profiling;
using Oblatix.CyveTor.Shared.ProductivityAndCategories;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories;

public static class AssignmentResolver
{
    public static IReadOnlyDictionary<int, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> GetEffectiveAssignmentsByUserId(
        IEnumerable<ServerUser> users, IEnumerable<Assignment> assignments)
    {
        using (Profiler.Task(nameof(AssignmentResolver) + "." + nameof(GetEffectiveAssignmentsByUserId)))
        {
            // Convert the flat list of assignments to a dictionary where the key is the assignee
            // { assignment1.Key.Assignee: { assignment1.Key.Group: assignment1.Value } }
            // This is to avoid repeated filtering of the assignments by assignee
            var assignementsByAssignee = GetAssignementsByAssignee(assignments);
            // ToDictionary throws if two users share a UserId. A user without a primary team gets
            // a null team layer, and a missing bucket also comes back as null from
            // GetValueOrDefault; Apply skips both.
            return users.ToDictionary(u => u.UserId,
                u => GetEffectiveAssignments(assignementsByAssignee.EveryoneAssignments,
                                             u.PrimaryTeamId is null
                                                 ? null
                                                 : assignementsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.Team,
                                                      u.PrimaryTeamId.Value)),
                                             assignementsByAssignee.AssigneeAssignments.GetValueOrDefault(new Assignee(AssigneeType.User,
                                                  u.UserId)))
            );
        }
    }

    /// <summary>
    /// The layers are applied as everyone, then team, then user, into a new dictionary; the inputs
    /// are only read. When a group occurs in more than one layer, the value already held calls
    /// Merge with the later one. For example, everyone {G: a} and user {G: b} give {G: a.Merge(b)}.
    /// If all three layers are null, the result is empty.
    /// </summary>
    public static IReadOnlyDictionary<AssignmentGroup, AssignmentValue> GetEffectiveAssignments(
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments,
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? teamAssignments,
        IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? userAssignments)
    {
        using var _ = Profiler.Task(nameof(AssignmentResolver) + "." + nameof(GetEffectiveAssignments));
        var effectiveAssignments = new Dictionary<AssignmentGroup, AssignmentValue>();
        Apply(everyoneAssignments);
        Apply(teamAssignments);
        Apply(userAssignments);

        return effectiveAssignments;

        // Local function that writes into the captured effectiveAssignments. It is called once per
        // layer, so the call order above sets the merge order.
        void Apply(IReadOnlyDictionary<AssignmentGroup, AssignmentValue>? assignments)
        {
            if (assignments is null)
            {
                return;
            }

            foreach (var (group, value) in assignments)
            {
                if (effectiveAssignments.TryGetValue(group, out var existingValue))
                {
                    effectiveAssignments[group] = existingValue.Merge(value);
                }
                else
                {
                    effectiveAssignments[group] = value;
                }
            }
        }
    }

    /// <summary>
    /// Values equal to AssignmentValue.Empty are dropped before bucketing. A null Assignee means
    /// the assignment applies to everyone. Several items for the same assignee and group are merged
    /// in list order. Both dictionaries are created only when first needed.
    /// </summary>
    private static AssignmentsByAssignee GetAssignementsByAssignee(IEnumerable<Assignment> assignments)
    {
        using (Profiler.Task(nameof(AssignmentResolver) + "." + nameof(GetAssignementsByAssignee)))
        {
            Dictionary<AssignmentGroup, AssignmentValue>? everyoneAssignments = null;
            Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>? assigneeAssignments = null;
            foreach (var item in assignments.Where(a => a.Value != AssignmentValue.Empty))
            {
                if (item.Key.Assignee is null)
                {
                    everyoneAssignments ??= new Dictionary<AssignmentGroup, AssignmentValue>();
                    everyoneAssignments[item.Key.Group] = everyoneAssignments.TryGetValue(item.Key.Group, out var existingValue)
                        ? existingValue.Merge(item.Value)
                        : item.Value;
                }
                else
                {
                    assigneeAssignments ??= new Dictionary<Assignee, Dictionary<AssignmentGroup, AssignmentValue>>();
                    // The first item seen for an assignee creates its inner dictionary and stores
                    // it in the outer one, so later items for that assignee add to the same
                    // instance.
                    if (!assigneeAssignments.TryGetValue(item.Key.Assignee, out var dict))
                    {
                        dict = new Dictionary<AssignmentGroup, AssignmentValue>();
                        assigneeAssignments[item.Key.Assignee] = dict;
                    }

                    dict[item.Key.Group] = dict.TryGetValue(item.Key.Group, out var existingValue)
                        ? existingValue.Merge(item.Value)
                        : item.Value;
                }
            }

            // Missing buckets become empty read-only dictionaries, so callers never receive null.
            // ToDictionary rebuilds only the outer map to change the declared type of its values;
            // the inner dictionaries are passed through as they are.
            return new AssignmentsByAssignee(everyoneAssignments ?? (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>)ReadOnlyDictionary<AssignmentGroup, AssignmentValue>.Empty,
                                             assigneeAssignments?.ToDictionary(kv => kv.Key,
                                                 kv => (IReadOnlyDictionary<AssignmentGroup, AssignmentValue>)kv.Value) ??
                                             (IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>)ReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>>.Empty);
        }
    }

    /// <summary>
    /// Holds the result of one bucketing pass: the merged everyone values, and the per-assignee
    /// maps keyed by team or user Assignee.
    /// </summary>
    private record AssignmentsByAssignee(IReadOnlyDictionary<AssignmentGroup, AssignmentValue> EveryoneAssignments,
                                         IReadOnlyDictionary<Assignee, IReadOnlyDictionary<AssignmentGroup, AssignmentValue>> AssigneeAssignments);
}
