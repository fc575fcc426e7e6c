/*
 * Answers permission questions against an AuthorizationToken's per-resource operation map, with
 * overloads that default to ResourceKey.Server. AssertAuthorized wraps IsAuthorized and throws
 * SecurityException on denial. The getters return shared empty sets, not null, when a key is
 * missing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security;

namespace Oblatix.CyveTor.Server.Security;

public static class AuthorizationTokenExtensions
{
    public static void AssertAuthorized(this AuthorizationToken token, Operation operation)
    {
        AssertAuthorized(token, ResourceKey.Server, operation);
    }

    public static void AssertAuthorized(this AuthorizationToken token, ResourceKey resourceKey, Operation operation)
    {
        if (!IsAuthorized(token, resourceKey, operation))
        {
            throw new SecurityException($"Unauthorized operation: {operation}");
        }
    }

    public static bool IsAuthorized(this AuthorizationToken token, Operation operation)
    {
        return IsAuthorized(token, ResourceKey.Server, operation);
    }

    public static bool IsAuthorized(this AuthorizationToken token, ResourceKey resourceKey, Operation operation)
    {
        // The NotSet token passes every check. Any other token must have the operation in the set
        // mapped to resourceKey, so a missing key denies. For example, a token mapping Server to
        // {A} allows (Server, A) but not (Server, B) or (Other, A).
        return token == AuthorizationToken.NotSet ||
               token.AuthorizedOperations.TryGetValue(resourceKey, out var authorized) && authorized.Contains(operation);
    }

    private static readonly IReadOnlySet<Operation> NoAuthorizedOperations = new HashSet<Operation>();

    public static IReadOnlySet<Operation> GetAuthorizedOperations(this AuthorizationToken token)
    {
        return GetAuthorizedOperations(token, ResourceKey.Server);
    }

    public static IReadOnlySet<Operation> GetAuthorizedOperations(this AuthorizationToken token, ResourceKey resourceKey)
    {
        return token.AuthorizedOperations.GetValueOrDefault(resourceKey) ?? NoAuthorizedOperations;
    }

    private static readonly IReadOnlySet<string> NoAuthorizedResourceIds = new HashSet<string>();
    public static IReadOnlySet<string> GetAuthorizedResourceIds(this AuthorizationToken token, ResourceTypeOperation resourceTypeOperation)
    {
        return token.AuthorizedResourceIds.GetValueOrDefault(resourceTypeOperation) ?? NoAuthorizedResourceIds;
    }

    public static IEnumerable<ResourceKey> GetAuthorizedResourceKeys(this AuthorizationToken token, Operation operation)
    {
        // Unlike IsAuthorized, this has no NotSet shortcut. Only keys whose set contains the
        // operation are yielded, and lazily, on enumeration.
        return token.AuthorizedOperations.Where(x => x.Value.Contains(operation)).Select(x => x.Key);
    }
}
