namespace Oblatix.CyveTor.Shared.Multitenancy;

/// <summary>
/// Whose data the current code works on. With multitenancy every user is a tenant of their own
/// (<see cref="UserId"/>); without it, and in full-access scopes, there is no tenant (null) and
/// all data is seen.
/// </summary>
public sealed record Tenant(int? UserId)
{
    public static readonly Tenant None = new((int?)null);
}
