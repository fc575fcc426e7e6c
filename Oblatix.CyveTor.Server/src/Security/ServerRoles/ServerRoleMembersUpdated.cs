/*
 * Carries no data; receiving it only signals that role membership changed.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class ServerRoleMembersUpdated;
