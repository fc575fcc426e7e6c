/*
 * Defines the stored form of a role membership and the comma-joined strings used as its document
 * id and index. It also has parsers that read each field back from an id by position, and an
 * extension that turns the stored form into a ServerRoleMember.
 */
namespace Oblatix.CyveTor.Server.Security.ServerRoles {
    public class ServerRoleMemberDto {
        public int ServerRoleId { get; set; }
        public int MemberId { get; set; }
        public int ResourceType { get; set; }
        public string ResourceId { get; set; } = null!;

        /// <summary>
        /// Field order is role, resource type, resource id, member; the getters below rely on these
        /// positions, e.g. (3, 1, "abc", 7) gives "3,1,abc,7".
        /// </summary>
        public static string GetComputedId(int serverRoleId, int resourceType, string resourceId, int memberId) {
            return $"{serverRoleId},{resourceType},{resourceId},{memberId}";
        }

        public static string GetComputedIndex(int serverRoleId, int resourceType, string resourceId) {
            return $"{serverRoleId},{resourceType},{resourceId}";
        }

        public static int GetServerRoleIdFromComputedId(string computedId) {
            return int.Parse(GetValueFromComputedId(computedId, 0));
        }

        public static int GetResourceTypeFromComputedId(string computedId) {
            return int.Parse(GetValueFromComputedId(computedId, 1));
        }

        public static string GetResourceIdFromComputedId(string computedId) {
            return GetValueFromComputedId(computedId, 2);
        }

        public static int GetMemberIdFromComputedId(string computedId) {
            return int.Parse(GetValueFromComputedId(computedId, 3));
        }

        /// <summary>
        /// Splits on commas and returns the i-th part, so index 2 is the resource id and index 3 is
        /// the member id.
        /// </summary>
        private static string GetValueFromComputedId(string a, int i) {
            return a.Split(',')[i];
        }
    }

    public static class ServerRoleMemberDtoExtensions {
        /// <summary>
        /// A null DTO yields null instead of a member.
        /// </summary>
        public static ServerRoleMember? CreateServerRoleMember(this ServerRoleMemberDto? dto) {
            return dto == null ? null : new ServerRoleMember(new ResourceRoleKey(new ResourceKey((ResourceType)dto.ResourceType, dto.ResourceId), dto.ServerRoleId), dto.MemberId);
        }
    }
}
