/*
 * Pairs an object with the types it is associated with and a flag marking it externally owned; the
 * constructor without the flag sets it to false.
 */
namespace Oblatix.CyveTor.Server.Web.ScopedTasks
{
    public class ScopeInstance
    {
        public object Instance { get; private set; }
        public System.Type[] Types { get; private set; }
        public bool ExternallyOwned { get; private set; }

        public ScopeInstance(object instance, params System.Type[] types)
            : this(instance, false, types)
        {
        }

        public ScopeInstance(object instance, bool externallyOwned, params System.Type[] types)
        {
            Instance = instance;
            ExternallyOwned = externallyOwned;
            Types = types;
        }

        /// <summary>
        /// Associates the object with the single type T only, e.g.
        /// Create&lt;IUserService&gt;(service) gives Types holding just typeof(IUserService) and
        /// ExternallyOwned false.
        /// </summary>
        public static ScopeInstance Create<T>(object instance, bool externallyOwned = false)
        {
            return new ScopeInstance(instance, externallyOwned, typeof(T));
        }
    }
}
