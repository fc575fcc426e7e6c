/*
 * Defines the "ActiveDirectory" source name and the details record (domain name, group SID) that a
 * team source carries as JSON. CreateExternalGroupSource serializes the details, and Create reads
 * them back.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Users;
using System.Text.Json;

namespace Oblatix.CyveTor.Server.Teams.ExternalSources.ActiveDirectory;

public static class ActiveDirectoryTeamSource
{
    public static readonly string Name = "ActiveDirectory";

    public static CreateExternalTeamSource CreateExternalGroupSource(string domainName, string groupSid)
    {
        var details = new ActiveDirectoryTeamSourceDetails(domainName, groupSid);

        return new CreateExternalTeamSource(Name, details.ToDotNetJson());
    }
}

public record ActiveDirectoryTeamSourceDetails(string DomainName, string GroupSid)
{
    /// <summary>
    /// Reads the keys "domainName" and "groupSid". A missing key or a non-string value makes the as
    /// cast yield null, which throws InvalidOperationException.
    /// </summary>
    public static ActiveDirectoryTeamSourceDetails Create(ReadOnlyJsonObject teamSourceDetails)
    {
        var domainName = teamSourceDetails.GetValueOrDefault("domainName") as string ??
                         throw new InvalidOperationException("Missing domain name");

        var groupSid = teamSourceDetails.GetValueOrDefault("groupSid") as string ??
                       throw new InvalidOperationException("Missing group SID");

        return new ActiveDirectoryTeamSourceDetails(domainName, groupSid);
    }
}
