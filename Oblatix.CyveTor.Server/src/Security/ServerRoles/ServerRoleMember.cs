/*
 * Pairs a resource role key with one member's id.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public record ServerRoleMember(ResourceRoleKey ResourceRoleKey, int MemberId);
