/*
 * Pairs a ResourceKey with a role id, with value equality and hashing for sets and dictionaries,
 * and a text form '{ResourceKey text};{RoleId}'.
 */
using Oblatix.CyveTor.Shared.Helpers;

namespace Oblatix.CyveTor.Server.Security.ServerRoles
{
    public class ResourceRoleKey
    {
        public ResourceKey ResourceKey { get; private set; }
        public int RoleId { get; private set; }

        public ResourceRoleKey(ResourceKey resourceKey, int roleId)
        {
            ResourceKey = resourceKey;
            RoleId = roleId;
        }

        public override int GetHashCode()
        {
            // Multiplies the resource key's hash by 397, then XORs in RoleId, because * binds
            // tighter than ^; a null ResourceKey counts as 0.
            return (ResourceKey != null ? ResourceKey.GetHashCode() : 0) * 397 ^ RoleId;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ResourceRoleKey);
        }

        public string Format()
        {
            return $"{ResourceKey.Format()};{RoleId}";
        }

        public static ResourceRoleKey Parse(string value)
        {
            if (value == null)
                return null;

            // The role id is taken from after the final separator, so the ResourceKey text keeps
            // its own semicolon, e.g. '{n};7' from '{n};7;3'.
            Tuple<string, string> parts = value.SplitLast(";");

            return new ResourceRoleKey(ResourceKey.Parse(parts.Item1), int.Parse(parts.Item2));
        }

        protected bool Equals(ResourceRoleKey other)
        {
            return other != null && Equals(ResourceKey, other.ResourceKey) && RoleId == other.RoleId;
        }
    }
}
