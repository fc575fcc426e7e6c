/*
 * Finds Windows users by name or by security identifier and reads a user's details asynchronously.
 * Every member carries the Windows-only platform attribute, so callers need a platform check
 * before they call it.
 */
using System.Runtime.Versioning;
using Oblatix.CyveTor.Shared.Users;

namespace Oblatix.CyveTor.Server.Users;

public interface IWindowsUserFinder
{
	[SupportedOSPlatform("windows")] WindowsUser? Find(string username);
	[SupportedOSPlatform("windows")] WindowsUser? FindBySecurityId(string securityIdentifier);
	[SupportedOSPlatform("windows")] Task<UserDetails?> GetUserDetailsAsync(string securityIdentifier, CancellationToken cancellationToken);
}
