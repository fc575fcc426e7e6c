/*
 * Carries no data; its arrival signals that role membership changed.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles {
    public class ServerRoleMembersUpdated {
    }
}
