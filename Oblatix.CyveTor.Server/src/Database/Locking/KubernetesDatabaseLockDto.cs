/*
 * Holds the name of the pod that took a database lock, as stored in the lock's JSON value.
 */
namespace Oblatix.CyveTor.Server.Database.Locking
{
    public class KubernetesDatabaseLockDto
    {
        public string PodName { get; set; }
    }
}
