/*
 * Represents a database lock as a JSON object that records the current machine name as the owning
 * pod. A stored lock value counts as owned by this process when that name matches the current
 * machine name, ignoring case. The owner counts as alive when Kubernetes still lists a pod with
 * that name that has not finished.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.DatabaseInitialization.Locking;
using Oblatix.CyveTor.Shared.Json;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.CyveTor.Server.Database.Locking
{
    public class KubernetesDatabaseLockProvider : IDatabaseLockProvider
    {
        private readonly IKubernetesApi _kubernetesApi;

        public KubernetesDatabaseLockProvider(IKubernetesApi kubernetesApi)
        {
            _kubernetesApi = kubernetesApi;
        }

        public bool IsLockOwnedByMe(string value)
        {
            // A null value yields false without any JSON parsing.
            return value != null
                   && LockBelongsToPod(CreateDto(value), Environment.MachineName);
        }

        public async Task<bool> IsLockOwnerAliveAsync(string value, CancellationToken cancellationToken = default)
        {
            if (value == null)
            {
                return false;
            }

            var databaseLock = CreateDto(value);
            var pods = await _kubernetesApi.ListPodsAsync(databaseLock.PodName, cancellationToken).ConfigureAwait(false);
            // The lists come from every namespace. The owner counts as alive if any pod with that
            // name has a phase other than Succeeded or Failed, so Pending, Running and Unknown all
            // count. If no pod matches, the result is false.
            return pods.Items.Any(pod => !pod.Status.Phase.IsAnyOf("Succeeded", "Failed"));
        }

        public string CreateLock()
        {
            var databaseLockDto = new KubernetesDatabaseLockDto
            {
                PodName = Environment.MachineName
            };
            return JsonConvert.SerializeObject(databaseLockDto, JsonSettings.Default);
        }

        private bool LockBelongsToPod(KubernetesDatabaseLockDto databaseLock, string podName)
        {
            return databaseLock.PodName.Equals(podName, StringComparison.OrdinalIgnoreCase);
        }

        private KubernetesDatabaseLockDto CreateDto(string value)
        {
            return JsonConvert.DeserializeObject<KubernetesDatabaseLockDto>(value);
        }
    }
}
