/*
 * Pairs an id with a set of assigned user ids, so repeated ids collapse.
 */
namespace CyveTor.Server.Plugins.Scoro.DataAccess.Models;

public record ScoroTagCombinationCustomData(int Id, HashSet<int> AssignedUserIds);
