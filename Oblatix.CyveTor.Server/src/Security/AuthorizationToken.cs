/*
 * Holds a user's granted operations per resource key and granted resource IDs per resource type
 * and operation. NotSet is a shared instance with both maps empty.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Security;

public record AuthorizationToken(
    IReadOnlyDictionary<ResourceKey, IReadOnlySet<Operation>> AuthorizedOperations,
    IReadOnlyDictionary<ResourceTypeOperation, IReadOnlySet<string>> AuthorizedResourceIds)
{
    public static AuthorizationToken NotSet = new(
        new Dictionary<ResourceKey, IReadOnlySet<Operation>>(),
        new Dictionary<ResourceTypeOperation, IReadOnlySet<string>>());
}
