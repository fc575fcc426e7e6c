/*
 * Overwrites the end of an environment id with the tenant user id's digits, or returns the id
 * unchanged when there is no tenant.
 */
namespace Oblatix.CyveTor.Server.Plugins;

public static class PluginEnvironmentId
{
    public static string? Create(string? environmentId, int? tenantUserId)
    {
        if (tenantUserId == null) return environmentId;

        var tenantIdString = tenantUserId.ToString()!;

        // Example: "env000" with tenant 42 keeps "env0" and appends "42", giving "env042" of the
        // same length.
        return environmentId!.Substring(0, environmentId.Length - tenantIdString.Length) + tenantIdString;
    }
}
