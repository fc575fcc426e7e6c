namespace Oblatix.CyveTor.Server.ActiveDirectory;

/// <summary>
/// Read-only lookups of directory domains and their groups.
/// </summary>
public interface IActiveDirectoryApi
{
    IEnumerable<ActiveDirectoryDomain> GetDomains();

    /// <summary>
    /// Groups are listed per domain, so the domain name scopes every result.
    /// </summary>
    IEnumerable<ActiveDirectoryGroup> GetGroups(string domainName);

    /// <summary>
    /// includeUsers lets a caller skip loading membership when only the group itself is needed.
    /// </summary>
    ActiveDirectoryGroup GetGroup(string domainName, string groupSid, bool includeUsers);
}
