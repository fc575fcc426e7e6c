using k8s.Models;

namespace Oblatix.CyveTor.Server.Database;

/// <summary>
/// The Kubernetes calls the database lock needs.
/// </summary>
public interface IKubernetesApi
{
    Task<V1PodList> ListPodsAsync(string name, CancellationToken cancellationToken = default);
}
