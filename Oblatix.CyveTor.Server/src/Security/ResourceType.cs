namespace Oblatix.CyveTor.Server.Security;

/// <summary>
/// The kind of resource a role is held on. The number is stored in role memberships and resource keys,
/// so existing values must not change.
/// </summary>
public enum ResourceType
{
    Server = 0,
    Team = 1,
}
