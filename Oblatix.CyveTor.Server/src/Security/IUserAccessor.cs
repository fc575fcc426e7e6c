using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The user of the current request or user context scope.
/// </summary>
public interface IUserAccessor
{
    /// <summary>Throws when no user context is set; check HasValue first.</summary>
    ServerUser User { get; }

    bool HasValue { get; }
}
