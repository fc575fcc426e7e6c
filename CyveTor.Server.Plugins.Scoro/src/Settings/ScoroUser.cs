/*
 * Record of a connected user's name, id and token, stored under "scoro.userData".
 */
using Oblatix.CyveTor.Server;
using Oblatix.CyveTor.Server.Security;
using Oblatix.CyveTor.Shared.AppSettings;
using Oblatix.CyveTor.Shared.Multitenancy;

namespace CyveTor.Server.Plugins.Scoro.Settings
{
    public record ScoroUser(string Username, int UserId, string UserToken);
}
