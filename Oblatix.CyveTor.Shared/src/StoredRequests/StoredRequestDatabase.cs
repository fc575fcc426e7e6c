using Newtonsoft.Json;
using Oblatix.CyveTor.Shared.AppSettings;

namespace Oblatix.CyveTor.Shared.StoredRequests;

/// <summary>
/// Keeps stored requests as JSON files in the data folder ("StoredRequests"), so they survive a
/// restart until they have been run. Each new request is announced through <see cref="Created"/>.
/// </summary>
public class StoredRequestDatabase
{
    private readonly Func<string> _getDirectory;

    public StoredRequestDatabase(GlobalAppSettings appSettings)
        : this(() => Path.Combine(appSettings.GetSnapshot().DataDir(), "StoredRequests"))
    {
    }

    public StoredRequestDatabase(Func<string> getDirectory)
    {
        _getDirectory = getDirectory;
    }

    public event Action<StoredRequest>? Created;

    public async Task<StoredRequest> CreateAsync(StoredRequest storedRequest, CancellationToken cancellationToken)
    {
        var directory = _getDirectory();
        Directory.CreateDirectory(directory);
        var path = GetPath(directory, storedRequest.Id);
        var temporaryPath = path + ".tmp";
        await File.WriteAllTextAsync(temporaryPath, JsonConvert.SerializeObject(storedRequest), cancellationToken).ConfigureAwait(false);
        File.Move(temporaryPath, path, overwrite: true);
        Created?.Invoke(storedRequest);
        return storedRequest;
    }

    /// <summary>
    /// The stored requests, oldest first.
    /// </summary>
    public async Task<StoredRequest[]> GetAllAsync(CancellationToken cancellationToken)
    {
        var directory = _getDirectory();
        if (!Directory.Exists(directory))
            return Array.Empty<StoredRequest>();

        var requests = new List<StoredRequest>();
        foreach (var file in Directory.GetFiles(directory, "*.json"))
        {
            var request = JsonConvert.DeserializeObject<StoredRequest>(await File.ReadAllTextAsync(file, cancellationToken).ConfigureAwait(false));
            if (request is not null)
                requests.Add(request);
        }

        return requests.OrderBy(r => r.CreatedUtcTime).ToArray();
    }

    public Task DeleteAsync(string id, CancellationToken cancellationToken)
    {
        var path = GetPath(_getDirectory(), id);
        if (File.Exists(path))
            File.Delete(path);
        return Task.CompletedTask;
    }

    private static string GetPath(string directory, string id)
    {
        if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains(".."))
            throw new ArgumentException("Invalid stored request id.", nameof(id));
        return Path.Combine(directory, id + ".json");
    }
}
