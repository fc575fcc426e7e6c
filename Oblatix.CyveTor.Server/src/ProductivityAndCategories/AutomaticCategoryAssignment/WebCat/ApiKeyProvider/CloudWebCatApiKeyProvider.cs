/*
 * Reads the WebCat API key from the global app settings and caches it, re-reading the settings
 * only after they change. The constructor subscribes to settings changes, and the callback only
 * raises a flag under the lock. The next GetAsync call then reloads the key, logs when the value
 * differs, and clears the flag. Dispose ends the subscription.
 */
using Oblatix.CyveTor.Shared.AppSettings;
using Microsoft.Extensions.Logging;

namespace Oblatix.CyveTor.Server.ProductivityAndCategories.AutomaticCategoryAssignment.WebCat.ApiKeyProvider;

public class CloudWebCatApiKeyProvider : IWebCatApiKeyProvider, IDisposable
{
    private readonly GlobalAppSettings _appSettings;
    private readonly ILogger<CloudWebCatApiKeyProvider> _logger;
    private readonly object _syncRoot = new();
    private readonly IDisposable _appSettingsSubscription;
    private string? _apiKey;
    /// <summary>
    /// Starts true so the first GetAsync call loads the key.
    /// </summary>
    private bool _refreshApiKey = true;

    public CloudWebCatApiKeyProvider(GlobalAppSettings appSettings, ILogger<CloudWebCatApiKeyProvider> logger)
    {
        _appSettings = appSettings;
        _logger = logger;
        _appSettingsSubscription = _appSettings.Subscribe(OnAppSettingsChanged);
    }

    public Task<string?> GetAsync()
    {
        lock (_syncRoot)
        {
            if (_refreshApiKey)
            {
                var oldApiKey = _apiKey;
                
                _apiKey = _appSettings.GetSnapshot().Get<string?>("automaticCategoryAssignment.apiKey");

                // Logging only on a change keeps repeated refreshes with the same key quiet.
                if (_apiKey != oldApiKey)
                {
                    _logger.LogInformation(_apiKey == "" ? "WebCat API key is not set" : "WebCat API key has been set");
                }
                
                _refreshApiKey = false;
            }

            // Returns the cached key as an already completed task, since no real asynchronous work
            // happens.
            return Task.FromResult(_apiKey);
        }
    }

    public void Dispose()
    {
        _appSettingsSubscription.Dispose();
    }

    private void OnAppSettingsChanged(Shared.AppSettings.IGlobalAppSettingsSnapshot _)
    {
        lock (_syncRoot)
        {
            _refreshApiKey = true;
        }
    }
}
