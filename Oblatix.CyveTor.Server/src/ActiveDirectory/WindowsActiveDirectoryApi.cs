/*
 * Reads domains, security groups and group members from Active Directory and maps them into plain
 * records. Each call opens its own forest or PrincipalContext and wraps its work in a Profiler
 * task, so calls share no state. The two listing methods are lazy iterators, so their directory
 * objects stay open until enumeration ends or the enumerator is disposed.
 */
namespace Oblatix.CyveTor.Server.ActiveDirectory;

#nullable enable

using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.Versioning;
using System.DirectoryServices.ActiveDirectory;
using Oblatix.CyveTor.Shared.Profiling;

[SupportedOSPlatform("windows")]
public class WindowsActiveDirectoryApi : IActiveDirectoryApi
{
	public IEnumerable<ActiveDirectoryDomain> GetDomains()
	{
		using var _ = Profiler.Task($"{nameof(WindowsActiveDirectoryApi)}.{nameof(GetDomains)}");

		using var forest = Forest.GetCurrentForest();

		foreach (Domain domain in forest.Domains)
		{
			yield return new ActiveDirectoryDomain(domain.Name);
		}
	}

	public IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName)
	{
		using var _ = Profiler.Task($"{nameof(WindowsActiveDirectoryApi)}.{nameof(GetGroups)}");

		using var pc = new PrincipalContext(ContextType.Domain, domainName);

		using var g = new GroupPrincipal(pc);

		using var ps = new PrincipalSearcher(g);

		// Comparing with true keeps only security groups and also drops groups whose
		// IsSecurityGroup is null.
		foreach (GroupPrincipal gp in ps.FindAll().OfType<GroupPrincipal>().Where(g => g.IsSecurityGroup == true))
		{
			// Members are not loaded here; use GetGroup with includeUsers for them.
			yield return new ActiveDirectoryGroup(gp.Sid.ToString(), gp.Name, null);
		}
	}

	public ActiveDirectoryGroup? GetGroup(string domainName, string groupSid, bool includeUsers)
	{
		using var _ = Profiler.Task($"{nameof(WindowsActiveDirectoryApi)}.{nameof(GetGroup)} ({includeUsers})");

		// Uses the given domain name; the group is found by SID.
		using var pc = new PrincipalContext(ContextType.Domain, domainName);

		using var gp = GroupPrincipal.FindByIdentity(pc, IdentityType.Sid, groupSid);

		if (gp == null)
		{
			return null;
		}

		// GetMembers(true) also walks nested groups, and only user principals are kept; ToArray
		// reads them before the context is disposed.
		return new ActiveDirectoryGroup(gp.Sid.ToString(), gp.Name, includeUsers
			? gp.GetMembers(true).OfType<UserPrincipal>().Select(userPrincipal => new ActiveDirectoryUser(userPrincipal.Sid.ToString(), userPrincipal.Name, userPrincipal.UserPrincipalName)).ToArray()
			: null);
	}
}
