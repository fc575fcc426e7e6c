/*
 * Holds one role membership and defines its comma-joined id and index strings. GetComputedId(2, 1,
 * "7", 42) gives "2,1,7,42", and GetComputedIndex(2, 1, "7") gives "2,1,7", the same string
 * without the member. The parse helpers split an id on commas and read positions 0 to 3.
 */
using System;

namespace Oblatix.CyveTor.Server.Security.ServerRoles;

public class ServerRoleMemberDto
{
    public int ServerRoleId { get; set; }

    public int MemberId { get; set; }

    public int ResourceType { get; set; }

    public string ResourceId { get; set; }

    public static string GetComputedId(int serverRoleId, int resourceType, string resourceId, int memberId)
    {
        return $"{serverRoleId},{resourceType},{resourceId},{memberId}";
    }

    public static string GetComputedIndex(int serverRoleId, int resourceType, string resourceId)
    {
        return $"{serverRoleId},{resourceType},{resourceId}";
    }

    public static int GetServerRoleIdFromComputedId(string computedId)
    {
        return int.Parse(GetValueFromComputedId(computedId, 0));
    }

    public static int GetResourceTypeFromComputedId(string computedId)
    {
        return int.Parse(GetValueFromComputedId(computedId, 1));
    }

    public static string GetResourceIdFromComputedId(string computedId)
    {
        return GetValueFromComputedId(computedId, 2);
    }

    public static int GetMemberIdFromComputedId(string computedId)
    {
        return int.Parse(GetValueFromComputedId(computedId, 3));
    }

    /// <summary>
    /// Position 0 is the role, 1 the resource type, 2 the resource id and 3 the member, matching
    /// GetComputedId.
    /// </summary>
    private static string GetValueFromComputedId(string computedId, int index)
    {
        return computedId.Split(',')[index];
    }
}

public static class ServerRoleMemberDtoExtensions
{
    public static ServerRoleMember CreateServerRoleMember(this ServerRoleMemberDto dto)
    {
        // A null dto yields a null member instead of throwing.
        if (dto == null)
        {
            return null;
        }

        return new ServerRoleMember(
            new ResourceRoleKey(new ResourceKey((ResourceType)dto.ResourceType, dto.ResourceId),
                dto.ServerRoleId),
            dto.MemberId);
    }
}
