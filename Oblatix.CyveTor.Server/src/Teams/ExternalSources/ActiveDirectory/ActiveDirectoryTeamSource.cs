/*
 * Builds and reads the JSON details of Active Directory team sources. CreateExternalGroupSource
 * packs a domain name and group SID under the source name. Create reads them back from the keys
 * "domainName" and "groupSid" and throws when either is missing.
 */
using System.Text.Json;
using Oblatix.CyveTor.Shared.Json;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public static class ActiveDirectoryTeamSource
{
    public static readonly string Name = "ActiveDirectory";
    
    public static CreateExternalTeamSource CreateExternalGroupSource(
        string domainName,
        string groupSid)
    {
        return new CreateExternalTeamSource(
            Name,
            new ActiveDirectoryTeamSourceDetails(domainName, groupSid)
                .ToDotNetJson());
    }
}

public record ActiveDirectoryTeamSourceDetails(string DomainName, string GroupSid)
{
    public static ActiveDirectoryTeamSourceDetails Create(ReadOnlyJsonObject teamSourceDetails)
    {
        // The "as string" cast turns a non-string value into null, so a wrongly typed value throws
        // the same "missing" error as an absent key.
        var domainName = teamSourceDetails.GetValueOrDefault("domainName") as string
                         ?? throw new InvalidOperationException("Missing domain name");
        
        var groupSid = teamSourceDetails.GetValueOrDefault("groupSid") as string
                       ?? throw new InvalidOperationException("Missing group SID");
        
        return new ActiveDirectoryTeamSourceDetails(domainName, groupSid);
    }
}
